/*
 * Builds numbered releases from the source folders into the output directory, keeping its
 * bookkeeping in the state directory. Build hashes every source file, but packs that match
 * DeltaPacks and are not encrypted get an index instead. A pack with a saved index from the
 * previous release keeps its old manifest entry, and its changes go into one delta pack. Build
 * then signs the packs, validates the manifest, copies content-addressed blobs and publishes the
 * manifest. Rollback republishes a saved snapshot's file list under a new number. The two share
 * current.txt, the releases/<n> snapshots (manifest, pack indexes, fingerprints) and a signature
 * cache in sigs/.
 */
using System.Text.RegularExpressions;

namespace Zenronor.Patch.Core;

/// <summary>
/// Снимок сборки контента → release-каталог:
/// blobs/ + releases/&lt;n&gt;.json + manifest.json + delta-pack. Для пакетов, уже бывших в
/// предыдущем релизе, по сохранённым индексам собирается дельта-pack с изменившимися данными.
/// </summary>
public sealed partial class ReleaseBuilder
{
    /// <summary>
    /// The GeneratedPatch regex and the delta entry path are both built from this prefix. Changing
    /// it changes which earlier patches Build carries forward.
    /// </summary>
    public const string PatchDir = "content/patches/";

    /// <summary>Окончание имени файла подписи pack-файла.</summary>
    public const string PackSignatureSuffix = ".pck.sig";

    private readonly PublishConfig _c;
    private readonly Action<string> _log;

    public ReleaseBuilder(PublishConfig config, Action<string> log)
    {
        _c = config;
        // A null log becomes a no-op, so later _log calls need no null check.
        _log = log ?? (_ => { });
    }

    /// <summary>Имя delta-PCK, собранного релизом, без расширения пакета: content/patches/&lt;пять цифр&gt;.</summary>
    [GeneratedRegex(@"^" + PatchDir + @"\d{5}$", RegexOptions.IgnoreCase)]
    private static partial Regex GeneratedPatch();

    /// <summary>
    /// The folder name is padded to five digits, so release 7 becomes releases/00007.
    /// </summary>
    private string SnapshotDir(int release) => Path.Combine(_c.State, "releases", release.ToString("D5"));

    private string CurrentFile => Path.Combine(_c.State, "current.txt");

    /// <summary>Текущий релиз в коммит-модели; 0 — каталог ещё пуст.</summary>
    public int CurrentRelease() => File.Exists(CurrentFile) &&
        int.TryParse(File.ReadAllText(CurrentFile).Trim(), out var c) ? c : 0;

    /// <summary>Собирает релиз из исходного дерева и коммитит его в выходной каталог.</summary>
    public PublishResult Build(string notes, bool rebase)
    {
        var src = CollectTree();
        // The tree uses case-insensitive keys, so the launch target only has to match its path
        // ignoring case.
        if (!src.ContainsKey(_c.Launch))
            throw new InvalidDataException($"launch target '{_c.Launch}' is missing from the sources");

        // The key is read before anything is written, so a missing keyPath stops the run with no
        // partial output.
        var privateKey = PrivateKey();
        var prev = CurrentRelease();
        var prevManifest = prev > 0
            ? Manifest.Parse(File.ReadAllBytes(Path.Combine(SnapshotDir(prev), "manifest.json")))
            : null;

        // The number comes from NextRelease, not prev + 1, so releases already in the output still
        // advance the count.
        var release = NextRelease();
        var manifest = new Manifest
        {
            Release = release,
            Created = DateTimeOffset.UtcNow,
            Notes = notes,
            Launch = _c.Launch,
        };
        // Maps blob hash to local file. Files with identical content collapse to one entry, and
        // the last path wins.
        var fileSources = new Dictionary<string, string>();

        var indexes = new Dictionary<string, PckIndex>(StringComparer.OrdinalIgnoreCase);
        var deltaInputs = new List<(PckIndex Index, string Path)>();
        // Ordinal ordering makes the manifest's file order independent of the order the file
        // system enumerates files.
        foreach (var (rel, path) in src.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // подпись — производный артефакт: пересобирается после pack-дельт (AddPackSignatures).
            if (PackFiles.IsPackSignature(rel))
                continue;
            if (Glob.Any(_c.DeltaPacks, rel) && !PckFormat.IsEncrypted(path))
            {
                _log($"indexing {rel}");
                var index = PckIndex.FromFile(path);
                indexes[rel] = index;
                var prior = prevManifest?.Find(rel);
                // With rebase, or with no index saved in the previous snapshot, the pack falls
                // through to a full new entry.
                var kept = prior is not null && !rebase ? LoadIndex(prev, rel) : null;
                if (prior is not null && kept is not null)
                {
                    // The previous entry is reused and the new pack is not added to fileSources,
                    // so clients keep the old pack bytes. If the saved index hash differs from the
                    // new one, the change is shipped only through the delta pack.
                    manifest.Files.Add(prior);
                    if (kept.Sha256 != index.Sha256)
                        deltaInputs.Add((kept, path));
                    continue;
                }
                // A new or rebased pack is published whole, and the index's hash serves as both
                // the manifest hash and the blob key.
                manifest.Files.Add(new ManifestFile(rel, new FileInfo(path).Length, index.Sha256));
                fileSources[index.Sha256] = path;
                continue;
            }

            var file = new ManifestFile(rel, new FileInfo(path).Length, Hashing.Sha256File(path));
            manifest.Files.Add(file);
            fileSources[file.Sha256] = path;
        }

        // без перебазирования ранее выпущенные delta-патчи, которых нет в исходниках,
        // переходят в новый манифест.
        if (prevManifest is not null && !rebase)
        {
            foreach (var file in prevManifest.Files)
            {
                // Entries whose path yields no stem are skipped. Matching patches are carried
                // over, so deltas from earlier releases stay in the manifest alongside the new
                // one.
                if (PackFiles.StripExtension(file.Path) is { } stem && GeneratedPatch().IsMatch(stem) && !src.ContainsKey(file.Path))
                    manifest.Files.Add(file);
            }
        }

        string? deltaTmp = null;
        if (deltaInputs.Count > 0)
        {
            var tmp = Path.Combine(_c.State, "tmp");
            Directory.CreateDirectory(tmp);
            // The delta is built under state/tmp and named by the new release number.
            var delta = Path.Combine(tmp, $"{release:D5}{_c.PackExtension}");
            _log($"building delta pack from {deltaInputs.Count} changed content pack(s)");
            // When WriteDelta returns false, no patch entry is added, deltaTmp stays null and the
            // result reports no patch.
            if (PckDiff.WriteDelta(deltaInputs, delta))
            {
                deltaTmp = delta;
                // This path is shaped to match GeneratedPatch, so the next non-rebase build can
                // carry the patch forward.
                var entry = new ManifestFile($"{PatchDir}{release:D5}{_c.PackExtension}",
                    new FileInfo(delta).Length, Hashing.Sha256File(delta));
                manifest.Files.Add(entry);
                fileSources[entry.Sha256] = delta;
            }
        }

        // подписи пакетов составляются после дельты, перед проверкой манифеста.
        AddPackSignatures(manifest, fileSources, privateKey);

        // Validation runs after the signature entries exist, so they are checked too.
        manifest.Validate();

        var uploads = new List<string>();
        // Blobs are written before Publish, so the published manifest never names a blob that is
        // not yet in the output.
        WriteBlobs(fileSources, uploads);
        if (WriteSetupExe(src))
            uploads.Add(Setup.SetupName);
        Publish(manifest, uploads, privateKey);

        // индексы сохраняются в снимок только после публикации релиза.
        var snapshot = SnapshotDir(release);
        // Indexes are saved under the new snapshot. The next Build loads them through
        // LoadIndex(prev, …) and compares them against fresh indexes.
        foreach (var (rel, index) in indexes)
            index.Save(IndexPath(snapshot, rel));

        var fingerprints = new ContentPackStore(_c.State).Commit(manifest, prev);
        if (fingerprints.Count > 0)
            _log($"content fingerprints recorded for release {release}: " +
                 string.Join(", ", fingerprints.Keys.Order()));

        // The temporary delta is deleted only after WriteBlobs has copied it into the output.
        if (deltaTmp is not null)
            File.Delete(deltaTmp);

        _log($"release {release}: {manifest.Files.Count} files, " +
             $"{uploads.Count(u => u.StartsWith("blobs/"))} new blobs");
        return new PublishResult(manifest, uploads, deltaTmp is null ? null : $"{PatchDir}{release:D5}{_c.PackExtension}");
    }

    /// <summary>
    /// Откатывает сборку: публикует новым номером сохранённый снимок указанного релиза — те же
    /// пути, размеры и хэши файлов; отпечатки контента и индексы пакетов копируются в новый снимок.
    /// </summary>
    public PublishResult Rollback(int target)
    {
        var snapshot = SnapshotDir(target);
        if (!File.Exists(Path.Combine(snapshot, "manifest.json")))
            throw new InvalidDataException($"release {target} is unknown");

        var saved = Manifest.Parse(File.ReadAllBytes(Path.Combine(snapshot, "manifest.json")));
        var privateKey = PrivateKey();
        var release = NextRelease();
        var manifest = new Manifest
        {
            Release = release,
            Created = DateTimeOffset.UtcNow,
            Notes = $"rollback to {target}",
            Launch = saved.Launch,
            Files = saved.Files.ToList(),
        };
        var fileSources = new Dictionary<string, string>();
        AddPackSignatures(manifest, fileSources, privateKey);
        manifest.Validate();
        var uploads = new List<string>();
        WriteBlobs(fileSources, uploads);
        Publish(manifest, uploads, privateKey);

        // отпечатки контента возвращаются вместе с манифестом; ожидающие записи удаляются.
        var fingerprints = Path.Combine(snapshot, "content-fingerprints.json");
        if (File.Exists(fingerprints))
            File.Copy(fingerprints, Path.Combine(SnapshotDir(release), "content-fingerprints.json"), true);
        new ContentPackStore(_c.State).DeletePending();

        var packs = Path.Combine(snapshot, "packs");
        // Pack indexes are copied so the next Build, which loads indexes from the new current
        // release, can diff against the rolled-back content.
        if (Directory.Exists(packs))
        {
            foreach (var pack in Directory.GetFiles(packs))
            {
                var copy = Path.Combine(SnapshotDir(release), "packs", Path.GetFileName(pack));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(pack, copy, true);
            }
        }
        return new PublishResult(manifest, uploads, null);
    }

    private string PrivateKey() => _c.KeyPath is not null
        ? File.ReadAllText(_c.KeyPath)
        : throw new InvalidDataException(
            "keyPath is not set in zenronor-publish.json; the launcher only accepts signed releases");

    /// <summary>
    /// Каждый pack манифеста получает подпись: отдельный файл &lt;pack&gt;.sig с подписью SHA-256
    /// пака. Готовые подписи берутся из кэша, если проверка проходит; подписи попадают в манифест
    /// как обычные файлы.
    /// </summary>
    private void AddPackSignatures(Manifest manifest, Dictionary<string, string> sources, string privateKey)
    {
        // подписи — производные артефакты: составляются каждый релиз и не наследуются из предыдущего.
        manifest.Files.RemoveAll(f => PackFiles.IsPackSignature(f.Path));
        // Signatures are cached by pack hash, so identical packs share one signature file across
        // releases.
        var sigs = Path.Combine(_c.State, "sigs");
        Directory.CreateDirectory(sigs);
        // ToList takes a copy because the loop appends to manifest.Files.
        foreach (var pack in manifest.Files.Where(f => PackFiles.IsPack(f.Path)).ToList())
        {
            var sigFile = Path.Combine(sigs, pack.Sha256 + ".sig");
            // A cached signature is reused only if it verifies with the current key, so changing
            // the key re-signs every pack.
            if (!File.Exists(sigFile) ||
                !ManifestSigner.VerifySha256(pack.Sha256, File.ReadAllText(sigFile), privateKey))
            {
                WriteAtomic(sigFile, System.Text.Encoding.ASCII.GetBytes(
                    ManifestSigner.SignSha256(pack.Sha256, privateKey)));
            }
            // The signature entry's path is the pack path plus ".sig". Its hash goes into sources
            // so the signature file is uploaded as a blob.
            var entry = new ManifestFile(pack.Path + ".sig", new FileInfo(sigFile).Length,
                Hashing.Sha256File(sigFile));
            manifest.Files.Add(entry);
            sources[entry.Sha256] = sigFile;
        }
    }

    private void WriteBlobs(Dictionary<string, string> sources, List<string> uploads)
    {
        foreach (var (hash, path) in sources)
        {
            var rel = Hashing.BlobPath(hash);
            var dest = OutPath(rel);
            // Blobs are content-addressed, so an existing destination is skipped and is not listed
            // as an upload.
            if (File.Exists(dest))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // The copy goes to .tmp and is then moved into place. An interrupted copy therefore
            // never leaves a partial file under the final name, which the Exists check would later
            // skip.
            File.Copy(path, dest + ".tmp", true);
            File.Move(dest + ".tmp", dest, true);
            uploads.Add(rel);
        }
    }

    private void Publish(Manifest manifest, List<string> uploads, string privateKey)
    {
        var raw = manifest.ToBytes();
        // Each release also gets an incremental manifest at releases/<five digits>.json, which
        // NextRelease later counts.
        var incrementalRel = $"releases/{manifest.Release:D5}.json";
        WriteAtomic(OutPath(incrementalRel), raw);
        uploads.Add(incrementalRel);
        // порядок: сначала подпись, затем манифест — иначе остановленный publish оставит новый
        // манифест рядом со старой подписью.
        WriteAtomic(OutPath("manifest.sig"), System.Text.Encoding.ASCII.GetBytes(ManifestSigner.Sign(raw, privateKey)));
        WriteAtomic(OutPath("manifest.json"), raw);
        var snapshot = SnapshotDir(manifest.Release);
        Directory.CreateDirectory(snapshot);
        // The snapshot copy is what later Build and Rollback calls parse as the previous manifest.
        File.WriteAllBytes(Path.Combine(snapshot, "manifest.json"), raw);
        // current.txt is written last, after every output file is in place.
        File.WriteAllText(CurrentFile, manifest.Release.ToString("D5"));
    }

    private bool WriteSetupExe(Dictionary<string, string> tree)
    {
        if (_c.Launcher is null || !tree.TryGetValue(_c.Launcher, out var src))
            return false;
        var dest = OutPath(Setup.SetupName);
        // The setup exe is copied, and reported as an upload, only when its hash differs from the
        // existing one.
        if (File.Exists(dest) && Hashing.Sha256File(dest) == Hashing.Sha256File(src))
            return false;
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        File.Copy(src, dest + ".tmp", true);
        File.Move(dest + ".tmp", dest, true);
        return true;
    }

    /// <summary>Дерево исходных файлов: относительный путь → локальный путь.</summary>
    private Dictionary<string, string> CollectTree()
    {
        // Keys ignore case, so a later source root overrides an earlier root's file with the same
        // relative path.
        var tree = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in _c.Sources)
        {
            if (!Directory.Exists(root))
                throw new DirectoryNotFoundException($"source folder missing: {root}");
            foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                var rel = PathRules.ToRel(root, path);
                // Paths that fail IsSafe or match an Exclude glob are dropped silently.
                if (PathRules.IsSafe(rel) && !Glob.Any(_c.Exclude, rel))
                    tree[rel] = path;
            }
        }
        return tree;
    }

    /// <summary>Следующий номер релиза: после последнего снимка и последней записи опубликованного CDN.</summary>
    private int NextRelease()
    {
        var max = 0;
        foreach (var dir in new[] { Path.Combine(_c.State, "releases"), Path.Combine(_c.Out, "releases") })
        {
            if (!Directory.Exists(dir))
                continue;
            foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
            {
                // Any entry whose name without extension parses as a number counts. With
                // state/releases/00004 and out/releases/00005.json, the result is 6.
                if (int.TryParse(Path.GetFileNameWithoutExtension(entry), out var n))
                    max = Math.Max(max, n);
            }
        }
        return max + 1;
    }

    private PckIndex? LoadIndex(int release, string rel)
    {
        var path = IndexPath(SnapshotDir(release), rel);
        // A missing index returns null, which Build treats as having nothing to diff against.
        return File.Exists(path) ? PckIndex.Load(path) : null;
    }

    private static string IndexPath(string snapshot, string rel) =>
        // разделитель '/' заменяется на '__'
        Path.Combine(snapshot, "packs", rel.Replace("/", "__") + ".json");

    private string OutPath(string rel) => PathRules.ToLocal(_c.Out, rel);

    /// <summary>Временный файл + rename: остановленный публикатор не оставит файл до половины.</summary>
    private static void WriteAtomic(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Uses the same temp-then-rename pattern as WriteBlobs, overwriting any leftover .tmp
        // file.
        File.WriteAllBytes(path + ".tmp", data);
        File.Move(path + ".tmp", path, true);
    }
}
