using System.Security.Cryptography;

namespace Zenronor.Patch.Core;

/// <summary>
/// ECDSA P-256 signatures (SHA-256, IEEE P1363, base64) of manifest.json and of each pack, with the PEM
/// private key of PublishConfig.KeyPath. A manifest's signature is the signature of its SHA-256, so the
/// launcher checks both kinds with one public key.
/// </summary>
public static class ManifestSigner
{
    public static string Sign(byte[] data, string privateKey) => SignSha256(Hashing.Sha256(data), privateKey);

    public static string SignSha256(string sha256Hex, string privateKey)
    {
        using var key = Load(privateKey);
        return Convert.ToBase64String(key.SignHash(Convert.FromHexString(sha256Hex)));
    }

    public static bool VerifySha256(string sha256Hex, string signature, string privateKey)
    {
        using var key = Load(privateKey);
        try
        {
            return key.VerifyHash(Convert.FromHexString(sha256Hex), Convert.FromBase64String(signature.Trim()));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static ECDsa Load(string pem)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return key;
    }
}
