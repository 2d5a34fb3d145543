/*
 * Computes one SHA-256 fingerprint over the files an export preset would include, so any change to
 * that content gives a different value. The seed set is the preset's listed files plus, when
 * include filters exist, every project file matching them; excluded paths are dropped. Files are
 * hashed through HashCache in parallel batches, and references reported for scannable files and
 * .import sidecars are queued for the next batch until no new path appears. The sorted per-file
 * lines, the preset text hash, the tool identity and the key identity are then hashed together.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Zenronor.Patch.Core;

public static class ContentFingerprint
{
    public const string Version = "zenronor-content-fingerprint/1";
    public const string CredentialsFile = ".godot/export_credentials.cfg";
    public const string KeyEnv = "GODOT_SCRIPT_ENCRYPTION_KEY";
    /// <summary>
    /// Lookup ignores case, so ".TSCN" also counts; these files are passed to cache.Get with its
    /// flag set, as every .import sidecar is.
    /// </summary>
    private static readonly HashSet<string> Scannable = new(StringComparer.OrdinalIgnoreCase)
    {
        ".import", ".tres", ".tscn", ".res", ".scn", ".material", ".mesh",
        ".gdshader", ".gdshaderinc", ".remap",
    };

    public static ContentFingerprintResult Compute(string project, ExportPreset preset, string godotExe,
        HashCache cache, IReadOnlyList<string>? projectFiles = null)
    {
        var globs = preset.IncludeFilters.Select(Filter).ToList();
        var exclude = preset.ExcludeFilters.Select(Filter).ToList();
        var files = new List<string>(preset.ExportFiles);
        // With no include filters the project is never walked and only ExportFiles seed the set; a
        // caller may pass projectFiles to skip the walk.
        if (globs.Count > 0)
        {
            foreach (var rel in projectFiles ?? ListProject(project))
                if (globs.Any(f => f(rel))) files.Add(rel);
        }

        // Paths that differ only by case are visited once, while results sorts ordinally so line
        // order does not depend on which thread finished first.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var results = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var queue = new Queue<string>();

        // Referenced paths pass through the same exclusion and de-duplication as seeds, and each
        // path is queued at most once, so the loop terminates.
        void Add(string rel)
        {
            rel = Normalise(rel);
            if (rel.Length == 0 || exclude.Any(f => f(rel)) || !seen.Add(rel)) return;
            queue.Enqueue(rel);
        }

        foreach (var f in files) Add(f);
        long totalBytes = 0;
        while (queue.Count > 0)
        {
            var batch = new List<string>();
            while (queue.Count > 0) batch.Add(queue.Dequeue());
            // Item runs on up to eight threads, so it only appends to the bag; results,
            // totalBytes, seen and queue are touched on this thread after ForEach returns.
            var outcomes = new System.Collections.Concurrent.ConcurrentBag<(string Rel, string Value, long Size, List<string> Refs)>();
            Parallel.ForEach(batch, new ParallelOptions { MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) }, Item);

            void Item(string rel)
            {
                var refs = new List<string>();
                long size = 0;
                var fp = Path.Combine(project, rel.Replace('/', Path.DirectorySeparatorChar));
                // An absent file still contributes a "missing" line, so deleting a listed file
                // changes the fingerprint.
                if (!File.Exists(fp)) { outcomes.Add((rel, "missing", 0, refs)); return; }
                var e = cache.Get(fp, Scannable.Contains(Path.GetExtension(rel)));
                if (e.Refs is not null) refs.AddRange(e.Refs);
                size += e.Size;
                // For example, a 1024-byte file with a 312-byte sidecar yields "1024 <hash> import
                // 312 <hash>", so reimport settings count too.
                var value = $"{e.Size} {e.Sha256}";
                if (File.Exists(fp + ".import"))
                {
                    var imp = cache.Get(fp + ".import", true);
                    value += $" import {imp.Size} {imp.Sha256}";
                    size += imp.Size;
                    refs.AddRange(imp.Refs!);
                }
                outcomes.Add((rel, value, size, refs));
            }

            foreach (var outcome in outcomes)
            {
                results[outcome.Rel] = outcome.Value;
                totalBytes += outcome.Size;
                // A reference is first cut down to the longest existing file path within its last
                // segment.
                foreach (var reference in outcome.Refs) Add(ExistingPrefix(project, reference));
            }
        }

        var sb = new StringBuilder();
        sb.Append(Version).Append('\n');
        sb.Append("preset ").Append(Hashing.Sha256(Encoding.UTF8.GetBytes(preset.RawText))).Append('\n');
        sb.Append("godot ").Append(ToolIdentity(godotExe)).Append('\n');
        sb.Append("key ").Append(KeyIdentity(project)).Append('\n');
        foreach (var (rel, value) in results) sb.Append("file ").Append(rel).Append(' ').Append(value).Append('\n');
        return new ContentFingerprintResult(Hashing.Sha256(Encoding.UTF8.GetBytes(sb.ToString())), results.Count, totalBytes);
    }

    /// <summary>
    /// Changing the credentials file or the key variable changes the fingerprint without the key
    /// text appearing in it; the variable is trimmed and lowercased first, so case and surrounding
    /// spaces do not matter.
    /// </summary>
    public static string KeyIdentity(string project)
    {
        var credentials = Path.Combine(project, CredentialsFile.Replace('/', Path.DirectorySeparatorChar));
        var file = File.Exists(credentials) ? Hashing.Sha256File(credentials) : "none";
        var env = Environment.GetEnvironmentVariable(KeyEnv);
        return file + " env:" + (string.IsNullOrEmpty(env) ? "none" : Hashing.Sha256(Encoding.UTF8.GetBytes(env.Trim().ToLowerInvariant())));
    }

    /// <summary>
    /// The tool is identified by name, length and UTC write time rather than a content hash; a
    /// missing file gives just the name and an empty path gives "none".
    /// </summary>
    public static string ToolIdentity(string exe)
    {
        if (string.IsNullOrEmpty(exe)) return "none";
        var file = new FileInfo(exe);
        return file.Exists ? $"{Path.GetFileName(exe)} {file.Length} {file.LastWriteTimeUtc.Ticks}" : Path.GetFileName(exe);
    }

    public static List<string> ListProject(string project)
    {
        var files = new List<string>();
        var directories = new Stack<string>();
        directories.Push(project);
        while (directories.Count > 0)
        {
            var directory = directories.Pop();
            // Files in any visited directory are kept even if hidden; only child directories
            // starting with "." or holding a .gdignore file are skipped.
            foreach (var file in Directory.EnumerateFiles(directory)) files.Add(PathRules.ToRel(project, file));
            foreach (var child in Directory.EnumerateDirectories(directory))
                if (!Path.GetFileName(child).StartsWith(".", StringComparison.Ordinal) &&
                    !File.Exists(Path.Combine(child, ".gdignore"))) directories.Push(child);
        }
        files.Sort(StringComparer.Ordinal);
        return files;
    }

    private static Func<string, bool> Filter(string filter)
    {
        var pattern = "^" + Regex.Escape(filter).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        var re = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        return rel => re.IsMatch(rel) || re.IsMatch("res://" + rel);
    }

    private static string Normalise(string rel)
    {
        rel = rel.Replace('\\', '/');
        if (rel.StartsWith("res://", StringComparison.Ordinal)) rel = rel[6..];
        return rel.TrimStart('/');
    }

    private static string ExistingPrefix(string project, string rel)
    {
        rel = Normalise(rel);
        for (var i = rel.Length; i > 0; i--)
        {
            // Only the last path segment is shortened: once the candidate would end at a slash the
            // search stops, and if no prefix exists the normalised text is returned and later
            // recorded as missing.
            if (i < rel.Length && rel[i - 1] == '/') break;
            var candidate = rel[..i];
            if (File.Exists(Path.Combine(project, candidate.Replace('/', Path.DirectorySeparatorChar))))
                return candidate;
        }
        return rel;
    }
}
