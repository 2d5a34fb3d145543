namespace Zenronor.Patch.Core;

/// Which content files are force-re-exported: --force-content <csv> names them,
/// bare --force-content forces all; without the flag nothing is forced.
public sealed class ContentExportOptions
{
    /// File names that must be re-exported.
    public HashSet<string> Force { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public bool ForceAll { get; init; }
    public bool Forced(string name) => ForceAll || Force.Contains(name);

    public static ContentExportOptions FromArgs(string[] args)
    {
        // Only the first occurrence of the flag is read.
        int i = Array.IndexOf(args, "--force-content");
        if (i < 0) return new();
        // A following value starting with "--" counts as the next flag, so the bare form forces
        // all. "--force-content ," yields an empty set and forces nothing.
        if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            return new() { Force = new(args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries |
                                                             StringSplitOptions.TrimEntries),
                                     StringComparer.OrdinalIgnoreCase) };
        return new() { ForceAll = true };
    }
}
