/*
 * Parses an export presets file into one ExportPreset per numeric preset index, returned in
 * ascending index order. Parse walks the lines once. Pairs under [preset.N] go to Values and pairs
 * under [preset.N.options] go to Options of the same object, and each section's lines are
 * collected into RawText. The preset properties read those stored value strings on each access,
 * unquoting and splitting them. Find and FilterMatches are standalone helpers over parsed presets
 * and relative paths.
 */
using System.Text.RegularExpressions;

namespace Zenronor.Patch.Core;

/// Reads the game's export_presets.cfg (read-only).
public sealed class ExportPreset
{
    public int Index { get; init; }
    public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Options { get; } = new(StringComparer.Ordinal);
    public string RawText { get; internal set; } = "";

    /// <summary>
    /// A missing key reads as an empty string, so the properties below yield "" or an empty list
    /// rather than throwing.
    /// </summary>
    string Get(string key) => Values.GetValueOrDefault(key, "");

    public string Name => Unquote(Get("name"));
    public string ExportFilter => Unquote(Get("export_filter"));
    public List<string> IncludeFilters => SplitFilter(Unquote(Get("include_filter")));
    public List<string> ExcludeFilters => SplitFilter(Unquote(Get("exclude_filter")));

    /// export_files entries, normalized to res-relative forward-slash paths.
    public List<string> ExportFiles
    {
        get
        {
            List<string> list = [];
            foreach (Match m in Regex.Matches(Get("export_files"), @"""((?:[^""\\]|\\.)*)"""))
            {
                string p = Regex.Unescape(m.Groups[1].Value);
                if (p.StartsWith("res://", StringComparison.Ordinal)) p = p[6..];
                if (p.Length > 0) list.Add(p);
            }
            return list;
        }
    }

    /// <summary>
    /// Quotes are stripped only when both ends are quotes, and then \" and \\ are unescaped; any
    /// other value is returned trimmed but otherwise unchanged.
    /// </summary>
    internal static string Unquote(string v)
    {
        v = v.Trim();
        if (v.Length >= 2 && v[0] == '"' && v[^1] == '"')
            return v[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
        return v;
    }

    static List<string> SplitFilter(string f) =>
        f.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
}

public static class ExportPresets
{
    public const string FileName = "export_presets.cfg";

    static readonly Regex Section = new(@"^\[preset\.(\d+)(\.options)?\]\s*$");
    static readonly Regex KeyValue = new(@"^([A-Za-z0-9_/\.\-]+)=(.*)$");

    public static List<ExportPreset> Load(string path) => Parse(File.ReadAllText(path));

    public static List<ExportPreset> Parse(string text)
    {
        SortedDictionary<int, ExportPreset> map = new();
        Dictionary<int, System.Text.StringBuilder> raw = new();
        ExportPreset? current = null;
        bool inOptions = false;
        string? lastKey = null;

        foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
        {
            Match sec = Section.Match(line);
            if (sec.Success)
            {
                int idx = int.Parse(sec.Groups[1].Value);
                // A [preset.N] header and a [preset.N.options] header share one ExportPreset and
                // one raw buffer, whichever of them appears first.
                if (!map.TryGetValue(idx, out current))
                    map[idx] = current = new ExportPreset { Index = idx };
                if (!raw.ContainsKey(idx))
                    raw[idx] = new System.Text.StringBuilder();
                inOptions = sec.Groups[2].Success;
                lastKey = null;
                raw[idx].Append(line).Append('\n');
                continue;
            }
            // Any other bracketed header ends the current preset. Its lines are neither parsed nor
            // added to RawText until the next preset header.
            if (line.StartsWith('['))
            {
                current = null; // non-preset section
                lastKey = null;
                continue;
            }
            if (current == null) continue;
            // Every line of a preset section, including blank or unparsed ones, is kept for
            // RawText.
            raw[current.Index].Append(line).Append('\n');
            var dict = inOptions ? current.Options : current.Values;
            Match kv = KeyValue.Match(line);
            if (kv.Success)
            {
                lastKey = kv.Groups[1].Value;
                dict[lastKey] = kv.Groups[2].Value;
            }
            else if (lastKey != null && line.Length > 0)
            {
                // A non-empty line that is not key=value extends the previous key's value, joined
                // by a newline; blank lines add nothing.
                dict[lastKey] += "\n" + line; // multi-line value continuation
            }
        }
        foreach (var (idx, p) in map)
            p.RawText = raw[idx].ToString().TrimEnd('\n') + '\n';
        return map.Values.ToList();
    }

    public static ExportPreset? Find(IEnumerable<ExportPreset> presets, string name) =>
        presets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal));

    public static bool FilterMatches(string filter, string relPath)
    {
        // A single glob filter matched case-insensitively against the path with or without "res://".
        Regex re = new("^" + Regex.Escape(filter)
            .Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        return re.IsMatch(relPath) || re.IsMatch("res://" + relPath);
    }
}
