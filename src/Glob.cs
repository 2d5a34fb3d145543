using System.Text.RegularExpressions;

namespace Zenronor.Patch.Core;

/// Minimal glob: * = within a segment, ** = across segments, ? = one char. Always
/// case-insensitive. Patterns without '/' match against the file name only.
public static class Glob
{
    public static bool IsMatch(string pattern, string relPath)
    {
        // A pattern without '/' sees only the last segment, so "*.png" matches "ui/a.png".
        string target = pattern.Contains('/') ? relPath : relPath[(relPath.LastIndexOf('/') + 1)..];
        return ToRegex(pattern).IsMatch(target);
    }

    public static bool Any(IEnumerable<string> patterns, string relPath) => patterns.Any(p => IsMatch(p, relPath));

    static Regex ToRegex(string pattern)
    {
        string r = Regex.Escape(pattern)
            .Replace(@"\*\*/", "\x01")
            .Replace(@"\*\*", "\x02")
            .Replace(@"\*", "[^/]*")
            .Replace(@"\?", "[^/]")
            .Replace("\x01", "(?:.*/)?")
            .Replace("\x02", ".*");
        return new Regex("^" + r + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
