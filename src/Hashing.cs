/*
 * Computes SHA-256 digests of byte arrays and files as lowercase hex, checks for that 64-character
 * form, and maps a digest to its path in the blob store.
 */
namespace Zenronor.Patch.Core;

/// <summary>SHA-256, as lowercase hex.</summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Security",
    "CA5350:CA5350",
    Justification = "SHA-256 for asset transport and cache integrity, not a security boundary.")]
public static class Hashing
{
    public static string Sha256(byte[] data) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(data));

    public static string Sha256File(string path)
    {
        // FileShare.Read lets other readers open the file while it is hashed; the 1 MiB buffer
        // cuts read calls on large packs.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }

    public static bool IsSha256(string s)
        => s.Length == 64 && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Example: a digest starting "3f" maps to blobs/3f/ followed by the full digest; shorter than
    /// two characters throws.
    /// </summary>
    public static string BlobPath(string sha) => $"blobs/{sha[..2]}/{sha}";
}
