/*
 * Keeps per-pack content records as JSON under a state directory: a pending file for work in
 * progress and one file per release under releases/. Commit matches the pending and
 * previous-release records against the manifest's content/ entries and keeps a record only where
 * its SHA-256 and size match. It writes the release file and then removes the pending file.
 * Missing or malformed JSON reads as an empty case-insensitive map, and writes go through a
 * temporary file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenronor.Patch.Core;

/// <summary>Local content-fingerprint resume state by exact release.</summary>
public sealed class ContentPackStore
{
    public const string PendingFile = "content-pending.json";
    public const string ReleaseFile = "content-fingerprints.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly string _state;

    public ContentPackStore(string stateDir) => _state = stateDir;

    public string PendingPath => Path.Combine(_state, PendingFile);

    public string ReleasePath(int release) =>
        Path.Combine(_state, "releases", release.ToString("D5"), ReleaseFile);

    public int CurrentRelease()
    {
        var path = Path.Combine(_state, "current.txt");
        // A missing or unparsable current.txt gives 0, which Commit treats as having no previous
        // release.
        return File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out var release) ? release : 0;
    }

    public Dictionary<string, ContentPackRecord> LoadRelease(int release) => Read(ReleasePath(release));
    public Dictionary<string, ContentPackRecord> LoadPending() => Read(PendingPath);
    public void SavePending(Dictionary<string, ContentPackRecord> records) => Write(PendingPath, records);
    public void SaveRelease(int release, Dictionary<string, ContentPackRecord> records) => Write(ReleasePath(release), records);
    public void DeletePending() { if (File.Exists(PendingPath)) File.Delete(PendingPath); }

    public static string? PackName(string manifestPath)
    {
        if (!manifestPath.StartsWith("content/", StringComparison.OrdinalIgnoreCase) ||
            PackFiles.StripExtension(manifestPath) is not { } stem) return null;
        var name = stem["content/".Length..];
        // Only direct children of content/ name a pack; a nested path, an empty name or a null
        // stem gives null.
        return name.Length > 0 && !name.Contains('/') ? name : null;
    }

    /// <summary>Promotes pending records matching this manifest; unchanged records of the previous release carry over.</summary>
    public Dictionary<string, ContentPackRecord> Commit(Manifest manifest, int previousRelease)
    {
        var pending = LoadPending();
        var previous = previousRelease > 0 ? LoadRelease(previousRelease) : new Dictionary<string, ContentPackRecord>();
        var release = new Dictionary<string, ContentPackRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (PackName(file.Path) is not { } pack) continue;
            // A pending record wins over the previous release's; packs absent from the manifest or
            // whose hash or size changed are dropped.
            if (pending.TryGetValue(pack, out var fresh) && fresh.Sha256 == file.Sha256 && fresh.Size == file.Size)
                release[pack] = fresh;
            else if (previous.TryGetValue(pack, out var old) && old.Sha256 == file.Sha256 && old.Size == file.Size)
                release[pack] = old;
        }
        // The release is saved before pending is deleted, so a failure between them leaves pending
        // to be matched again by the next commit.
        SaveRelease(manifest.Release, release);
        DeletePending();
        return release;
    }

    private static Dictionary<string, ContentPackRecord> Read(string path)
    {
        if (!File.Exists(path)) return new(StringComparer.OrdinalIgnoreCase);
        try
        {
            var loaded = JsonSerializer.Deserialize<Dictionary<string, ContentPackRecord>>(File.ReadAllBytes(path), Json);
            // The copy restores case-insensitive keys, which the deserialised map lacks.
            return loaded is null ? new(StringComparer.OrdinalIgnoreCase) : new(loaded, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException) { return new(StringComparer.OrdinalIgnoreCase); }
    }

    private static void Write(string path, Dictionary<string, ContentPackRecord> records)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Sorted keys keep the file stable across runs, and the temp-then-move step replaces the
        // file in one move instead of leaving a partly written one.
        var ordered = new SortedDictionary<string, ContentPackRecord>(records, StringComparer.OrdinalIgnoreCase);
        File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(ordered, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
