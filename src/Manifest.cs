using System.Text.Json;

namespace Zenronor.Patch.Core;

/// <summary>One file of a release: its install path, size and SHA-256 (the blob's name).</summary>
public sealed record ManifestFile(string Path, long Size, string Sha256);

/// <summary>A release: the manifest.json that is signed and published.</summary>
public sealed class Manifest
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public int Release { get; init; }
    public DateTimeOffset Created { get; init; }
    public string Notes { get; init; } = "";
    /// <summary>Path of the game executable the launcher starts.</summary>
    public string Launch { get; init; } = "";
    public List<ManifestFile> Files { get; init; } = [];

    public ManifestFile? Find(string path) =>
        Files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>Throws InvalidDataException unless every path is safe and unique, every hash and size well-formed and Launch one of the files.</summary>
    public void Validate()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Files)
        {
            if (!PathRules.IsSafe(f.Path))
                throw new InvalidDataException($"unsafe path in manifest: '{f.Path}'");
            if (!seen.Add(f.Path))
                throw new InvalidDataException($"{f.Path} appears twice in the manifest");
            if (!Hashing.IsSha256(f.Sha256))
                throw new InvalidDataException($"{f.Path}: bad sha256 '{f.Sha256}'");
            if (f.Size < 0)
                throw new InvalidDataException($"{f.Path}: negative size");
        }
        if (!seen.Contains(Launch))
            throw new InvalidDataException($"launch target '{Launch}' is not in the manifest");
    }

    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    public static Manifest Parse(byte[] data)
    {
        try
        {
            return JsonSerializer.Deserialize<Manifest>(data, Json) ?? throw new InvalidDataException("manifest is empty");
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("manifest is not valid JSON: " + e.Message, e);
        }
    }
}
