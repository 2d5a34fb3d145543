using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;

namespace Zenronor.Patch.Core;

/// <summary>
/// The Godot exports a publish runs: the main pack, and one pck per optional piece of content.
/// </summary>
public static class GodotExport
{
    public const string ContentPresetPrefix = "content-";
    public const string HashCacheFile = "hash-cache.json";
    private static readonly string[] EditorArgs = ["--rendering-driver", "d3d12"];

    /// <summary>
    /// The content packs a publish expects: the ones named in zenronor-publish.json, and every export preset
    /// named content-*, so that an optional pck that exists in the project always has somewhere to go.
    /// </summary>
    public static List<string> ContentPackNames(PublishConfig c, IReadOnlyList<ExportPreset>? presets)
    {
        // Configured names come first, in their order. Presets only add names not already there,
        // compared ignoring case. A preset named exactly "content-" gives an empty name and is
        // skipped.
        var names = new List<string>(c.ContentPacks);
        if (presets is not null)
        {
            foreach (var p in presets)
            {
                if (!p.Name.StartsWith(ContentPresetPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                var name = p.Name[ContentPresetPrefix.Length..];
                if (name.Length > 0 && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(name);
                }
            }
        }

        return names;
    }

    /// <summary>The project's export presets, or null when there is no project to read them from.</summary>
    public static List<ExportPreset>? LoadPresets(PublishConfig c)
    {
        if (string.IsNullOrWhiteSpace(c.Project))
        {
            return null;
        }

        var presetsPath = Path.Combine(c.Project, "export_presets.cfg");
        // A missing file gives null, the same as no project, so only the configured names are
        // used.
        return File.Exists(presetsPath) ? ExportPresets.Load(presetsPath) : null;
    }

    /// <summary>The export for the main pack.</summary>
    public static ExportCommand MainCommand(PublishConfig c)
    {
        Require(c);
        var output = Path.Combine(c.ExportDir, c.Launch);
        return new ExportCommand(c.Godot, [.. EditorArgs, "--path", c.Project!, "--export-release", c.Preset!, output], output);
    }

    /// <summary>The export for one content pack, from the given project or else the configured one.</summary>
    public static ExportCommand ContentCommand(PublishConfig c, string name, string? project = null)
    {
        Require(c);
        // With name "maps" and PackExtension ".zpk", the preset is content-maps and the output is
        // ExportDir/content/maps.zpk, whichever project is passed.
        var output = Path.Combine(c.ExportDir, "content", name + c.PackExtension);
        return new ExportCommand(c.Godot,
            [.. EditorArgs, "--path", project ?? c.Project!, "--export-pack", ContentPresetPrefix + name, output],
            output);
    }

    /// <summary>All the exports a run needs, main pack first.</summary>
    public static List<ExportCommand> Commands(PublishConfig c, bool includeContent)
    {
        var commands = new List<ExportCommand> { MainCommand(c) };
        if (includeContent)
        {
            foreach (var name in ContentPackNames(c, LoadPresets(c)))
            {
                commands.Add(ContentCommand(c, name));
            }
        }

        return commands;
    }

    private static void Require(PublishConfig c)
    {
        // Preset and Launch are not checked here.
        if (string.IsNullOrWhiteSpace(c.Godot) || string.IsNullOrWhiteSpace(c.Project) || string.IsNullOrWhiteSpace(c.ExportDir))
        {
            throw new InvalidDataException("godot, project and exportDir must be set in zenronor-publish.json to export");
        }
    }

    /// <summary>
    /// Removes what a previous export left in the export folder: the packs at its top level, content packs
    /// of another extension, and Godot data folders.
    /// </summary>
    public static void CleanStale(string exportDir, string packExtension = ".pck")
    {
        if (!Directory.Exists(exportDir))
        {
            return;
        }

        // Every pack-shaped file at the top level is removed, whatever its extension.
        foreach (var file in Directory.GetFiles(exportDir).Where(f => PackFiles.IsPack(f)))
        {
            File.Delete(file);
        }

        // Only pck-shaped files are touched; anything else sitting in content/ is the project's own business.
        var contentDir = Path.Combine(exportDir, "content");
        if (Directory.Exists(contentDir))
        {
            // Content packs with the current extension stay, so Restore can match them against the
            // previous release.
            foreach (var file in Directory.GetFiles(contentDir).Where(
                         f => PackFiles.IsPack(f) && !f.EndsWith(packExtension, StringComparison.OrdinalIgnoreCase)))
            {
                File.Delete(file);
            }
        }

        foreach (var data in Directory.GetDirectories(exportDir, "data_*"))
        {
            Directory.Delete(data, recursive: true);
        }
    }

    /// <summary>
    /// Make the export folder hold exactly the packs this project produces: export the ones whose inputs
    /// changed, reuse the exact bytes of the ones that did not, and remove the rest.
    /// </summary>
    public static ContentExportResult Run(PublishConfig c, bool includeContent, Action<string> log,
        ContentExportOptions? options = null, Action<ExportCommand>? runner = null)
    {
        options ??= new ContentExportOptions();
        runner ??= cmd => RunGodot(cmd, log);
        // Built before CleanStale so that a missing godot, project or exportDir throws before
        // anything in the export folder is deleted.
        var main = MainCommand(c);
        var presets = includeContent ? LoadPresets(c) : null;
        var contentNames = includeContent ? ContentPackNames(c, presets) : [];

        // Cleaning comes before any export, and content/ is recreated because every content export
        // writes into it.
        CleanStale(c.ExportDir, c.PackExtension);
        Directory.CreateDirectory(Path.Combine(c.ExportDir, "content"));

        var result = new ContentExportResult([], []);

        // The manifest of this project's previous release, which is the cache an incremental export goes
        // by: the bytes recorded there are what zenronor-patch packaged last time, and a pack whose
        // fingerprint still matches is those bytes again.
        var store = new ContentPackStore(c.State);
        var current = store.CurrentRelease();
        // A current release of 0 means none exists yet, so previous stays empty and every pack is
        // exported.
        var previous = includeContent && current > 0 ? store.LoadRelease(current) : [];

        // What the next release would record for each pack, written only after the export has
        // succeeded: a release must not compare itself against a build that never reached zenronor-patch.
        var pending = new Dictionary<string, ContentPackRecord>(StringComparer.OrdinalIgnoreCase);

        // Fingerprints, with a cache of file hashes kept in the state folder.
        var hashCache = new HashCache(Path.Combine(c.State, HashCacheFile));
        // The project file list is built lazily, at most once, and only for presets with include
        // filters; it is then shared by every pack.
        List<string>? projectFiles = null;
        var fps = new Dictionary<string, ContentFingerprintResult?>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in contentNames)
        {
            var preset = presets is null ? null : ExportPresets.Find(presets, ContentPresetPrefix + name);
            if (preset is null)
            {
                log($"content/{name}{c.PackExtension}: no '{ContentPresetPrefix}{name}' preset in export_presets.cfg; exporting without a fingerprint");
                // A pack without a fingerprint is never reused, always exported, and gets no
                // pending record.
                fps[name] = null;
                continue;
            }

            if (preset.IncludeFilters.Count > 0)
            {
                projectFiles ??= ContentFingerprint.ListProject(c.Project!);
            }

            var timer = Stopwatch.StartNew();
            var fp = ContentFingerprint.Compute(c.Project!, preset, c.Godot, hashCache, projectFiles);
            fps[name] = fp;
            // The log shows 12 characters of the fingerprint. Input bytes are shown in MiB, so
            // 3145728 bytes prints as "3 MB".
            log($"content/{name}{c.PackExtension}: fingerprint {fp.Value[..12]} ({fp.Files} files, {fp.Bytes / 1048576.0:F0} MB inputs, {timer.Elapsed.TotalSeconds:F1}s)");
        }

        // The hash cache is saved once, after all fingerprints and before any export.
        hashCache.Save();

        var splitFingerprints = fps.Where(kv => kv.Value is not null)
            .ToDictionary(kv => kv.Key, kv => kv.Value!.Value, StringComparer.OrdinalIgnoreCase);

        // The shader variant compiles run alongside the exports and are waited for once they are done.
        var compiles = ShaderVariants.Start(
            c, splitFingerprints, previous, options, log, runner);

        void ExportContentPack(string name, string project)
        {
            var cmd = ContentCommand(c, name, project);
            // The old output is deleted first so the existence check after the run proves this
            // export wrote the file, not an earlier one that CleanStale kept.
            if (File.Exists(cmd.Output))
            {
                File.Delete(cmd.Output);
            }

            runner(cmd);
            if (!File.Exists(cmd.Output))
            {
                throw new InvalidOperationException("Godot export produced no " + cmd.Output);
            }

            var fingerprint = fps[name];
            // Workers call this concurrently, so pending and result.Exported are only changed
            // under this lock.
            lock (pending)
            {
                result.Exported.Add(name);
                if (fingerprint is not null)
                {
                    pending[name] = new ContentPackRecord(fingerprint.Value, Hashing.Sha256File(cmd.Output),
                        new FileInfo(cmd.Output).Length, fingerprint.Files);
                }
            }
        }

        try
        {
            // What this project's own release recorded for a pack whose inputs have not changed since is
            // the bytes to ship, and those are copied rather than exported again.
            //
            // A pack is reused from whatever is on hand: the export folder (matched by size, verified with
            // the hash), or the object store, which holds a copy of every pack a release has published.
            var toExport = new List<string>();
            foreach (var name in contentNames)
            {
                var fingerprint = fps[name];
                // Reuse needs a fingerprint, no --force-content for the pack, and a previous
                // record with the same fingerprint.
                if (fingerprint is not null && !options.Forced(name) &&
                    previous.TryGetValue(name, out var prior) && prior.Fingerprint == fingerprint.Value)
                {
                    // The target is the configured project's output path, which is the same place
                    // an export would write.
                    var source = Restore(c, prior, ContentCommand(c, name).Output);
                    if (source is not null)
                    {
                        log($"content/{name}{c.PackExtension}: unchanged since release {current}, reusing its bytes ({source}), export skipped");
                        // No lock is needed here because this loop finishes before any export
                        // worker starts.
                        pending[name] = prior;
                        result.Reused.Add(name);
                        continue;
                    }

                    // Falls through to the export below.
                    log($"content/{name}{c.PackExtension}: unchanged, but release {current}'s bytes are gone (export folder and blob store); exporting");
                }
                else if (fingerprint is not null && options.Forced(name))
                {
                    log("content/" + name + c.PackExtension + ": --force-content, exporting");
                }

                toExport.Add(name);
            }

            // Values of 0 or less act as 1, and values above 8 act as 8.
            var workers = Math.Clamp(c.ExportWorkers, 1, 8);
            // With nothing to export, the main pack runs on this thread and no mirror is synced.
            if (workers <= 1 || toExport.Count == 0)
            {
                // One at a time: the main pack, then every pack that still needs exporting.
                runner(main);
                if (!File.Exists(main.Output))
                {
                    throw new InvalidOperationException("Godot export produced no " + main.Output);
                }

                RenameMainPack(c);
                foreach (var name in toExport)
                {
                    ExportContentPack(name, c.Project!);
                }
            }
            else
            {
                // Largest packs first, so the longest exports start earliest, next to the main export.
                var queue = new ConcurrentQueue<string>(
                    toExport.OrderByDescending(n => fps[n]?.Bytes ?? 0));
                // The main export runs on its own task beside the workers. Packs without a
                // fingerprint count as 0 bytes and are queued last.
                var mainExport = Task.Run(() =>
                {
                    runner(main);
                    if (!File.Exists(main.Output))
                    {
                        throw new InvalidOperationException("Godot export produced no " + main.Output);
                    }

                    RenameMainPack(c);
                });

                // Limited to one worker per pack, so 8 workers and 3 packs give tasks 1 to 3, with
                // mirrors export1 to export3.
                var tasks = Enumerable.Range(1, Math.Min(workers, toExport.Count))
                    .Select(i => Task.Run(() =>
                    {
                        // Each worker exports from its own mirror of the project.
                        var projectMirror = ProjectMirror.PathOf(c, "export" + i);
                        // Each mirror is synced before its first dequeue, so no two Godot
                        // processes share a project folder.
                        ProjectMirror.Sync(c.Project!, projectMirror);

                        while (queue.TryDequeue(out var name))
                        {
                            ExportContentPack(name, projectMirror);
                        }
                    })).ToList();

                // Throws an AggregateException once every task has ended, if any of them failed.
                Task.WaitAll([mainExport, .. tasks]);
            }
        }
        finally
        {
            try
            {
                // The compiles are always waited for, even when an export threw, so none is still
                // running once Run returns.
                compiles.Wait();
            }
            catch (AggregateException) when (!compiles.IsCompletedSuccessfully)
            {
                // The export's own error is the one that gets reported.
            }
        }

        // Reached only when every export succeeded. If the compiles failed, the finally above
        // swallowed their exception, so reading Result rethrows it here. Compile records then
        // overwrite export records of the same name.
        foreach (var (name, record) in compiles.Result)
        {
            pending[name] = record;
        }

        if (includeContent)
        {
            // Pending records are saved only for content runs, after every export and compile has
            // succeeded.
            store.SavePending(pending);
            log($"content packs: {result.Exported.Count} exported, {result.Reused.Count} reused" +
                (result.Reused.Count > 0 ? " (" + string.Join(", ", result.Reused) + ")" : ""));
        }

        return result;
    }

    /// <summary>
    /// Renames the main export's .pck to this publish's own MainPackExtension, after the export has
    /// written it; under ".pck" there is nothing to do.
    /// </summary>
    public static void RenameMainPack(PublishConfig c)
    {
        if (string.Equals(c.MainPackExtension, ".pck", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var stem = Path.Combine(c.ExportDir, c.Launch);
        // Godot writes the launch stem with .pck, so with Launch "game.exe" and ".zpk", game.pck
        // becomes game.zpk and replaces any earlier game.zpk.
        var godot = Path.ChangeExtension(stem, ".pck");
        var renamed = Path.ChangeExtension(stem, c.MainPackExtension);
        if (File.Exists(godot))
        {
            File.Move(godot, renamed, overwrite: true);
        }
    }

    /// <summary>
    /// Takes a previous release's bytes for a pack, back to where a Godot export would have put them:
    /// the export folder when those are the right bytes already, otherwise a copy from the object
    /// store. Null when there is no verified copy anywhere; the caller exports the pack instead.
    /// </summary>
    private static string? Restore(PublishConfig c, ContentPackRecord rec, string target)
    {
        // The size is compared first, so a mismatched file is rejected without hashing it.
        if (File.Exists(target) && new FileInfo(target).Length == rec.Size && Hashing.Sha256File(target) == rec.Sha256)
        {
            return "export folder";
        }

        var blob = PathRules.ToLocal(c.Out, Hashing.BlobPath(rec.Sha256));
        if (!File.Exists(blob) || new FileInfo(blob).Length != rec.Size || Hashing.Sha256File(blob) != rec.Sha256)
        {
            return null;
        }

        // Through a temporary file so an interrupted copy cannot leave something that looks reusable.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(blob, target + ".tmp", overwrite: true);
        File.Move(target + ".tmp", target, overwrite: true);
        return "blob store";
    }

    private static void RunGodot(ExportCommand cmd, Action<string> log)
    {
        log("> " + cmd.Exe + " " + string.Join(' ', cmd.Args));
        // ArgumentList passes each argument separately, so paths with spaces need no quoting.
        var psi = new ProcessStartInfo(cmd.Exe) { UseShellExecute = false };
        foreach (var a in cmd.Args)
        {
            psi.ArgumentList.Add(a);
        }

        using var p = Process.Start(psi) ?? throw new InvalidOperationException("cannot start Godot");
        p.WaitForExit();
        if (p.ExitCode != 0)
        {
            throw new InvalidOperationException($"Godot export failed ({p.ExitCode}): {string.Join(' ', cmd.Args)}");
        }
    }
}

/// <summary>
/// Reading of a Godot pck's directory, and extraction of the files it stores.
/// </summary>
public static class GodotPck
{
    private const uint Magic = 0x43504447;
    private const uint DirEncrypted = 1;
    private const uint FileEncrypted = 1;
    private const uint FileRemoval = 2;

    /// <summary>The entries in the pck that are actually stored in it, offsets absolute in the file.</summary>
    /// <remarks>
    /// Removal entries are left out, and res:// paths lose their prefix.
    /// </remarks>
    public static List<Entry> Read(string pckPath)
    {
        using var f = File.OpenRead(pckPath);
        using var r = new BinaryReader(f);
        if (r.ReadUInt32() != Magic)
        {
            throw new InvalidDataException(pckPath + ": not a Godot pck");
        }

        var version = r.ReadUInt32();
        if (version is < 2 or > 4)
        {
            throw new InvalidDataException($"{pckPath}: pck format {version} is not supported");
        }

        // godot version major/minor/patch
        r.ReadUInt32();
        r.ReadUInt32();
        r.ReadUInt32();

        var flags = r.ReadUInt32();
        var baseOffset = r.ReadInt64();
        // Only formats 3 and up carry a directory offset. In format 2 the directory follows the
        // header directly.
        var dirOffset = version >= 3 ? r.ReadInt64() : 0;
        // 16 reserved uint32 values, 64 bytes, are skipped.
        for (var i = 0; i < 16; i++)
        {
            r.ReadUInt32(); // reserved
        }

        if ((flags & DirEncrypted) != 0)
        {
            throw new InvalidDataException(pckPath + ": the directory is encrypted");
        }

        if (version >= 3)
        {
            f.Position = dirOffset;
        }

        var count = r.ReadInt32();
        var entries = new List<Entry>(count);
        for (var i = 0; i < count; i++)
        {
            var nameLen = r.ReadInt32();
            // Names are padded with NULs, which are trimmed.
            var name = Encoding.UTF8.GetString(r.ReadBytes(nameLen)).TrimEnd('\0');
            var offset = r.ReadInt64();
            var size = r.ReadInt64();
            r.ReadBytes(16); // md5
            var fileFlags = r.ReadUInt32();
            // Removal is checked before encryption, so an encrypted removal entry is skipped
            // rather than rejected.
            if ((fileFlags & FileRemoval) != 0)
            {
                continue;
            }

            if ((fileFlags & FileEncrypted) != 0)
            {
                throw new InvalidDataException(pckPath + ": " + name + " is encrypted");
            }

            // Offsets count from the file base, with or without the flag that makes the base relative to an embedded pck.
            offset += baseOffset;

            if (name.StartsWith("res://", StringComparison.Ordinal))
            {
                name = name[6..];
            }

            entries.Add(new Entry(name, offset, size));
        }

        return entries;
    }

    /// <summary>
    /// Copies the entries of a pck that the predicate keeps to their paths under <paramref name="dir"/>,
    /// and returns how many there were.
    /// </summary>
    public static int Extract(string pckPath, Func<string, bool> keep, string dir)
    {
        var entries = Read(pckPath).Where(e => keep(e.Path)).ToList();
        using var src = File.OpenRead(pckPath);
        var buf = new byte[81920];
        // An empty dir means the current directory.
        var root = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
        foreach (var (path, offset, size) in entries)
        {
            var target = TargetUnder(root, path, pckPath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            src.Position = offset;
            // File.Create truncates any existing file at the target.
            using var dst = File.Create(target);
            var left = size;
            while (left > 0)
            {
                // The cast cannot overflow because the value is never above the buffer length.
                var read = (int)Math.Min(buf.Length, left);
                var n = src.Read(buf, 0, read);
                if (n <= 0)
                {
                    // Read returns 0 at end of file, so an entry running past the end throws here
                    // instead of looping.
                    throw new EndOfStreamException(pckPath + ": " + path + " is cut short");
                }

                dst.Write(buf, 0, n);
                left -= n;
            }
        }

        return entries.Count;
    }

    private static string TargetUnder(string root, string path, string pckPath)
    {
        var target = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
        var rel = Path.GetRelativePath(root, target);
        // Rejects the root itself, its parent, and anything outside it. "../x" gives "..\x" on
        // Windows and is rejected.
        if (rel == "." || rel == ".." || Path.IsPathRooted(rel) ||
            rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException(pckPath + ": " + path + " lies outside the extraction folder");
        }

        return target;
    }

    public sealed record Entry(string Path, long Offset, long Size);
}
