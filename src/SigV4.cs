/*
 * Builds an AWS Signature Version 4 Authorization value. The canonical request is hashed into a
 * string to sign under a day/region/service scope, and a key made by chained HMACs from the secret
 * signs that string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Zenronor.Patch.Core;

/// <summary>AWS Signature Version 4 over a request's method, path, query, headers and payload hash.</summary>
public static class SigV4
{
    private const string Algorithm = "AWS4-HMAC-SHA256";

    public sealed record Result(string Authorization);

    public static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);

    public static string AmzDate(DateTime now) => now.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'");

    public static Result Sign(string method, string path, string query, IReadOnlyDictionary<string, string> headers,
        string payloadSha256, string accessKeyId, string secretAccessKey, DateTime now, string region, string service)
    {
        // Header names are lowercased and sorted ordinally, so the signed-header list and the
        // canonical header block list the same names in the same order. Values are only trimmed.
        var canonical = headers.Select(h => (Name: h.Key.ToLowerInvariant(), Value: h.Value.Trim()))
            .OrderBy(h => h.Name, StringComparer.Ordinal).ToList();
        var signedHeaders = string.Join(';', canonical.Select(h => h.Name));
        var request = string.Join('\n', method, path, query,
            string.Concat(canonical.Select(h => h.Name + ":" + h.Value + "\n")), signedHeaders, payloadSha256);

        var date = now.ToUniversalTime().ToString("yyyyMMdd");
        var scope = $"{date}/{region}/{service}/aws4_request";
        var toSign = string.Join('\n', Algorithm, AmzDate(now), scope, Hex(SHA256.HashData(Encoding.UTF8.GetBytes(request))));

        var key = Encoding.UTF8.GetBytes("AWS4" + secretAccessKey);
        // Each HMAC's output keys the next one. The day comes from the same now as the AmzDate
        // stamp, so the scope and the timestamp agree.
        foreach (var part in new[] { date, region, service, "aws4_request" })
            key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
        var signature = Hex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(toSign)));
        return new Result($"{Algorithm} Credential={accessKeyId}/{scope},SignedHeaders={signedHeaders},Signature={signature}");
    }
}
