/*
 * Records a pck's whole-file SHA-256 and each stored entry's path, size and SHA-256 as camelCase
 * JSON, which Save writes and Load reads back. FromFile takes the entries from GodotPck.Read and
 * hashes each entry's byte range through HashRange, which PckDiff also calls to compare a new
 * pack's entries with a kept index. Copy streams a byte range to a callback in chunks, and it
 * feeds both hashing and pck writing.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Zenronor.Patch.Core;

/// <summary>The index of a pck: the whole file's SHA-256 and, per stored entry, its path, size and SHA-256.</summary>
public sealed class PckIndex
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public string Sha256 { get; init; } = "";
    public List<Entry> Entries { get; init; } = [];

    public sealed record Entry(string Path, long Size, string Sha256);

    public static PckIndex FromFile(string path)
    {
        using var f = File.OpenRead(path);
        return new PckIndex
        {
            Sha256 = Hashing.Sha256File(path),
            Entries = GodotPck.Read(path).Select(e => new Entry(e.Path, e.Size, HashRange(f, e.Offset, e.Size))).ToList(),
        };
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(this, Json));
    }

    public static PckIndex Load(string path) =>
        JsonSerializer.Deserialize<PckIndex>(File.ReadAllBytes(path), Json) ?? throw new InvalidDataException(path + ": empty pack index");

    /// <summary>SHA-256 of <paramref name="size"/> bytes of the stream from <paramref name="offset"/>.</summary>
    internal static string HashRange(Stream s, long offset, long size)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Copy(s, offset, size, chunk => hash.AppendData(chunk));
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    internal static void Copy(Stream s, long offset, long size, Action<ReadOnlySpan<byte>> to)
    {
        var buf = new byte[81920];
        // Every call seeks first, so one open stream can serve every entry in turn. A range that
        // runs past the end of the stream throws instead of giving a hash of fewer bytes.
        s.Position = offset;
        for (var left = size; left > 0;)
        {
            var n = s.Read(buf, 0, (int)Math.Min(buf.Length, left));
            if (n <= 0)
                throw new EndOfStreamException("pck entry is cut short");
            to(buf.AsSpan(0, n));
            left -= n;
        }
    }
}
