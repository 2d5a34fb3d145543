using System.Collections.Concurrent;

namespace Zenronor.Patch.Core;

/// Uploads a game-patch folder to the ZenroNor pgs CDN bucket.
///
/// Every object passes the PathRules firewall, gets an explicit Content-Type + Cache-Control
/// (R2 derives neither from our files), and the manifest moves after all content; a
/// failed or crashed run can therefore only strand unreferenced content, never break a
/// player install in progress.
public static class R2Uploader
{
    /// Blobs: immutable by content hash.
    public const string ImmutableCache = "public, max-age=31536000, immutable";

    /// Pointer objects: players must see a new release immediately.
    public const string NoCache = "no-cache, max-age=0";

    /// Content-Type + Cache-Control for an R2 key; `rel` is relative to the prefix.
    public static ObjectMeta MetaFor(string rel)
    {
        // Without a slash, LastIndexOf returns -1, so name becomes the whole of rel.
        var name = rel[(rel.LastIndexOf('/') + 1)..];

        if (rel.StartsWith("blobs/", StringComparison.Ordinal))
            return new ObjectMeta("application/octet-stream", ImmutableCache, null);
        if (rel == "manifest.json")
            return new ObjectMeta("application/json", NoCache, null);
        if (rel == "manifest.sig")
            return new ObjectMeta("text/plain", NoCache, null);
        if (rel.StartsWith("releases/", StringComparison.Ordinal) && rel.EndsWith(".json", StringComparison.Ordinal))
            return new ObjectMeta("application/json", "public, max-age=3600", null);
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return new ObjectMeta("application/vnd.microsoft.portable-executable", NoCache,
                                   "attachment; filename=\"" + name + "\"");
        // Anything else may be cached for 300 s, i.e. five minutes.
        return new ObjectMeta("application/octet-stream", "public, max-age=300", null);
    }

    /// The plan of R2 objects to publish game content.
    ///
    /// uploads: the files this run uploaded, relative to the patch folder.
    /// The manifest closure (every blob the manifest references) is always published
    /// SkipIfExists (dedup) and before the manifest objects, which publish last.
    public static List<R2Item> PlanPublish(UploadConfig cfg, string outDir, IEnumerable<string> uploads)
    {
        var p = new Planner(cfg, outDir);
        foreach (var rel in uploads)
            p.Add(rel);
        p.AddManifestClosure();
        p.AddManifest();
        return p.Items;
    }

    /// One-time migration plan: EVERY file in the patch folder
    /// becomes an R2 object, except dev scaffolding (incoming/) and tempfiles.
    /// Manifest objects and the ZenroNor-Setup downloads copy publish after everything.
    public static List<R2Item> PlanMigration(UploadConfig cfg, string outDir)
    {
        if (!Directory.Exists(outDir))
            throw new DirectoryNotFoundException("patch folder missing: " + outDir);
        var p = new Planner(cfg, outDir);
        // Ordinal sorting makes the plan order the same on every run.
        foreach (var f in Directory.EnumerateFiles(outDir, "*", SearchOption.AllDirectories)
                                   .OrderBy(f => f, StringComparer.Ordinal))
        {
            var rel = PathRules.ToRel(outDir, f);
            if (!(rel.StartsWith("incoming/", StringComparison.Ordinal)
                  || rel.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                  || rel.EndsWith(".part", StringComparison.OrdinalIgnoreCase)))
                p.Add(rel);
        }
        p.AddManifestClosure();
        p.AddManifest();
        return p.Items;
    }

    /// Recovery for an R2 bucket an earlier migration already filled: publishes only
    /// ZenroNor-Setup.exe (when present), the blobs the current manifest references
    /// (skipped when already in the bucket) and the manifest objects.
    public static List<R2Item> PlanCurrentMigration(UploadConfig cfg, string outDir)
    {
        if (!Directory.Exists(outDir))
            throw new DirectoryNotFoundException("patch folder missing: " + outDir);
        var p = new Planner(cfg, outDir);
        if (File.Exists(Path.Combine(outDir, "ZenroNor-Setup.exe")))
            p.Add("ZenroNor-Setup.exe");

        p.AddManifestClosure();
        p.AddManifest();
        return p.Items;
    }

    /// Named downloads copies (copies live in downloads/ ONLY), published after
    /// everything else.
    public static List<R2Item> PlanDownloads(UploadConfig cfg, IEnumerable<string> files)
    {
        var plan = new List<R2Item>();
        foreach (var f in files)
        {
            // Relative paths resolve against the process's current directory.
            var p = Path.GetFullPath(f);
            if (!File.Exists(p))
                throw new FileNotFoundException("file to publish not found: " + p);
            var name = Path.GetFileName(p);
            var key = cfg.DownloadsPrefix + name;
            R2Client.CheckKey(key);
            // MetaFor sees only the file name here, so only the name-based rules apply.
            plan.Add(new R2Item(key, p, MetaFor(name), false, R2Phase.After));
        }
        return plan;
    }

    /// Human summary for dry runs.
    public static string Describe(List<R2Item> plan)
    {
        var lines = new List<string>();
        foreach (var phase in Enum.GetValues<R2Phase>())
        {
            var g = plan.Where(i => i.Phase == phase).ToList();
            if (g.Count == 0)
                continue;
            // Blobs missing locally count as 0 bytes, so the total can undercount what the bucket
            // holds.
            var bytes = g.Where(i => i.LocalPath != null && File.Exists(i.LocalPath))
                          .Sum(i => new FileInfo(i.LocalPath!).Length);
            var skippable = g.Count(i => i.SkipIfExists);
            // 1048576 = 2^20, so 5242880 bytes prints as 5.0 MB.
            lines.Add($"{phase}: {g.Count} object(s), {bytes / 1048576.0:F1} MB, {skippable} checked for existing copies first");
            // At most 20 non-skippable items are listed per phase.
            foreach (var i in g.Where(i => !i.SkipIfExists).Take(20))
                lines.Add($"  {i.Key}  [{i.Meta.ContentType}; {i.Meta.CacheControl}]");
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// Publishes the plan in phase order with a bounded worker pool (concurrency limit;
    /// a failure never publishes the manifest). Returns counts.
    public static async Task<R2Summary> RunAsync(
        List<R2Item> plan, IObjectStore store, int parallel, Action<string> log, CancellationToken ct = default)
    {
        var uploaded = 0;
        var skipped = 0;
        var bytes = 0L;

        // Phases run in the enum's numeric order, not in plan order, so the declaration order of
        // R2Phase sets the publish order.
        foreach (var phase in Enum.GetValues<R2Phase>())
        {
            var batch = plan.Where(i => i.Phase == phase).ToList();
            if (batch.Count == 0)
                continue;

            var errors = new ConcurrentQueue<string>();
            log($"R2 {phase}: {batch.Count} object(s)");

            if (phase == R2Phase.Content)
            {
                await Parallel.ForEachAsync(batch,
                    new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallel), CancellationToken = ct },
                    async (item, _) => await UploadOne(item));
            }
            else
            {
                foreach (var item in batch) // manifest objects: strictly ordered, one at a time
                {
                    await UploadOne(item);
                    // Stops at the first failure: manifest.sig publishes before manifest.json, so
                    // a failed signature upload keeps manifest.json unpublished.
                    if (!errors.IsEmpty)
                        break;
                }
            }

            // Throwing here ends the run, so a failed Content phase never reaches the Manifest or
            // After phases.
            if (!errors.IsEmpty)
            {
                var what = phase == R2Phase.After
                    ? "the manifest was already published"
                    : "manifest NOT published, players still see the previous release";
                throw new InvalidOperationException(
                    $"{errors.Count} R2 upload(s) failed in phase {phase}; {what}. Re-run the same command to resume."
                    + Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", errors.Take(10)));
            }

            async Task UploadOne(R2Item item)
            {
                try
                {
                    var size = await Upload(item, store, ct);
                    // -1 is the skip sentinel from Upload; it adds nothing to the byte total.
                    if (size < 0)
                    {
                        Interlocked.Increment(ref skipped);
                        return;
                    }
                    Interlocked.Increment(ref uploaded);
                    // Content-phase workers run concurrently, so the counters change only through
                    // Interlocked.
                    Interlocked.Add(ref bytes, size);
                    log("  + " + item.Key);
                }
                catch (Exception ex) when ((ex is HttpRequestException or IOException
                                               or InvalidDataException or InvalidOperationException
                                               or UnauthorizedAccessException or TaskCanceledException)
                                           && !ct.IsCancellationRequested)
                {
                    errors.Enqueue($"{item.Key}: {ex.Message}");
                }
            }
        }

        return new R2Summary(uploaded, skipped, bytes);
    }

    /// Uploads one item; returns its size, or -1 if skipped because the bucket already holds
    /// it with the local file's size. A blob missing locally is skipped when the
    /// bucket holds it.
    private static async Task<long> Upload(R2Item item, IObjectStore store, CancellationToken ct)
    {
        var local = item.LocalPath != null && File.Exists(item.LocalPath);
        if (item.SkipIfExists)
        {
            var remote = await store.HeadAsync(item.Key, ct);
            // A size match with the local file counts as already published; content is not
            // compared. When the local file is missing, any remote copy is accepted.
            if (remote != null && (!local || remote == new FileInfo(item.LocalPath!).Length))
                return -1;
        }

        // Non-blob items always have a local file checked by Add, so this can only fire for a blob
        // that is absent from both the disk and the bucket.
        if (!local)
            throw new InvalidDataException("referenced by the manifest but missing both locally and in the bucket");
        await store.PutFileAsync(item.Key, item.LocalPath!, item.Meta, ct);
        return new FileInfo(item.LocalPath!).Length;
    }

    /// Plan builder with the publish order: blobs + content files, then manifest
    /// objects, then the downloads copy last of all (only the content phase uploads in
    /// parallel).
    private sealed class Planner
    {
        private readonly UploadConfig _cfg;
        private readonly string _outDir;
        private readonly HashSet<string> _seen;
        private readonly List<R2Item> _content;
        private readonly List<R2Item> _manifest;
        private readonly List<R2Item> _after;
        public List<R2Item> Items
        {
            // Items preserves plan order for callers, but RunAsync regroups items by Phase.
            get => [.. _content, .. _manifest, .. _after];
        }

        public Planner(UploadConfig cfg, string outDir)
        {
            _cfg = cfg;
            _outDir = outDir;
            _seen = new HashSet<string>(StringComparer.Ordinal);
            _content = [];
            _manifest = [];
            _after = [];
        }

        public void Add(string rel)
        {
            rel = rel.Replace('\\', '/');
            // Manifest files enter only through AddManifest, in the Manifest phase.
            if (rel is "manifest.json" or "manifest.sig")
                return; // added last, never uploaded mid-run
            // The first Add of a key wins. A closure blob already added from the uploads list is
            // not added again.
            if (!_seen.Add(rel))
                return;

            var local = PathRules.ToLocal(_outDir, rel);
            // The setup executable goes to the After phase twice: once under Prefix and once under
            // DownloadsPrefix. If it is absent, it is silently left out.
            if (string.Equals(rel, "ZenroNor-Setup.exe", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(local))
                    return;
                _after.Add(Item(rel, local, skip: false, phase: R2Phase.After));
                var dl = _cfg.DownloadsPrefix + "ZenroNor-Setup.exe";
                R2Client.CheckKey(dl);
                _after.Add(new R2Item(dl, local, MetaFor("ZenroNor-Setup.exe"), false, R2Phase.After));
                return;
            }

            var isBlob = rel.StartsWith("blobs/", StringComparison.Ordinal);
            if (!isBlob && !File.Exists(local))
                throw new FileNotFoundException("file to upload not found: " + local);
            // A blob missing locally gets a null path and is published only if the bucket already
            // holds it.
            _content.Add(Item(rel, isBlob && !File.Exists(local) ? null : local, skip: isBlob, phase: R2Phase.Content));
        }

        public void AddManifestClosure()
        {
            var manPath = Path.Combine(_outDir, "manifest.json");
            if (!File.Exists(manPath))
                throw new FileNotFoundException("manifest.json not found in " + _outDir);
            foreach (var f in Manifest.Parse(File.ReadAllBytes(manPath)).Files)
                Add(Hashing.BlobPath(f.Sha256));
        }

        public void AddManifest()
        {
            foreach (var name in new[] { "manifest.sig", "manifest.json" })
            {
                var path = Path.Combine(_outDir, name);
                if (!File.Exists(path))
                    throw new FileNotFoundException(name + " not found in " + _outDir);
                _manifest.Add(Item(name, path, skip: false, phase: R2Phase.Manifest));
            }
        }

        private R2Item Item(string rel, string? local, bool skip, R2Phase phase)
        {
            // For example, Prefix "pgs/" plus "blobs/ab" gives the key "pgs/blobs/ab".
            var key = _cfg.Prefix + rel; // Prefix/DownloadsPrefix end with "/"
            R2Client.CheckKey(key);
            return new R2Item(key, local, MetaFor(rel), skip, phase);
        }
    }
}
