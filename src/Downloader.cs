/*
 * Fetches patch-server files by path relative to a base URI, retrying failed requests up to
 * Attempts times. Small files are read whole and a 404 becomes null or an exception. Blobs are
 * named by SHA-256 and downloaded into a .part file, resumed with a Range request when part of it
 * exists. They are then checked by size and hash and moved into place. Progress is reported as
 * byte deltas, and a negative report takes back bytes that a restart or failed attempt will send
 * again, so a consumer's running sum stays accurate.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Zenronor.Patch.Core;

/// <summary>HTTP artifact acquisition. Blobs resume mid-file and retry with bounded attempts.</summary>
public sealed class Downloader
{
    private readonly HttpClient _http;
    private readonly Uri _base;

    public int Attempts { get; init; } = 3;
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(2);

    public Downloader(HttpClient http, Uri baseUri)
    {
        _http = http;
        // Without a trailing slash, resolving a relative path would replace the base's last
        // segment instead of appending under it.
        _base = baseUri.AbsoluteUri.EndsWith('/') ? baseUri : new Uri(baseUri.AbsoluteUri + "/");
    }

    public Uri UriFor(string rel) => new(_base, rel);

    public async Task<byte[]> GetBytesAsync(string rel, CancellationToken ct) =>
        await TryGetBytesAsync(rel, ct) ??
        throw new HttpRequestException($"{rel} not found on patch server", null, HttpStatusCode.NotFound);

    /// <summary>
    /// A 404 returns null from inside the retried operation, so it is not retried, while other HTTP
    /// failures throw and are.
    /// </summary>
    public async Task<byte[]?> TryGetBytesAsync(string rel, CancellationToken ct) => await Retry(async () =>
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, UriFor(rel));
        // No-cache asks intermediaries to revalidate rather than serve a stale copy.
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var res = await _http.SendAsync(req, ct);
        if (res.StatusCode == HttpStatusCode.NotFound) return null;
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadAsByteArrayAsync(ct);
    }, ct);

    /// <summary>Fetches one blob into <paramref name="downloadDir"/>, resuming a partial file.</summary>
    public async Task<string> FetchBlobAsync(ManifestFile f, string downloadDir, IProgress<long>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(downloadDir);
        var target = PathRules.ToLocal(downloadDir, f.Sha256);
        // A complete, verified blob is reused without any network I/O.
        if (File.Exists(target) && new FileInfo(target).Length == f.Size && Hashing.Sha256File(target) == f.Sha256)
        {
            progress?.Report(f.Size);
            return target;
        }
        // A target of the wrong size or hash is discarded before downloading.
        File.Delete(target);
        var reported = 0L; // this attempt's reports; a retry must roll them back
        void Report(long n) { reported += n; progress?.Report(n); }
        void RollBack() { progress?.Report(-reported); reported = 0; }

        return await Retry(async () =>
        {
            // On the first attempt nothing has been reported, so this reports zero.
            RollBack(); // a failed attempt's reports are taken back before the retry
            var part = target + ".part";
            await DownloadPart(f, part, Report, RollBack, ct);
            // A mismatch deletes the part so the retry starts from byte zero.
            if (new FileInfo(part).Length != f.Size || Hashing.Sha256File(part) != f.Sha256)
            {
                File.Delete(part);
                RollBack();
                throw new InvalidDataException($"checksum mismatch for {f.Path}");
            }
            File.Move(part, target, overwrite: true);
            return target;
        }, ct);
    }

    private async Task DownloadPart(ManifestFile f, string part, Action<long> advanced, Action restarted, CancellationToken ct)
    {
        var have = File.Exists(part) ? new FileInfo(part).Length : 0L;
        // A part larger than the blob cannot be resumed and is discarded.
        if (have > f.Size)
        {
            File.Delete(part);
            have = 0;
        }
        // Bytes kept from an earlier run count as progress immediately.
        if (have > 0) advanced(have);
        if (have == f.Size) return;

        using var req = new HttpRequestMessage(HttpMethod.Get, UriFor(Hashing.BlobPath(f.Sha256)));
        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 416 discards the part and its progress, then throws so Retry starts over.
        if (res.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            File.Delete(part);
            restarted();
            throw new HttpRequestException("range not satisfiable, restarting");
        }
        res.EnsureSuccessStatusCode();
        // If a server answers a Range request with 200, the whole body is rewritten with
        // FileMode.Create after rolling back the kept bytes.
        var append = have > 0 && res.StatusCode == HttpStatusCode.PartialContent;
        if (!append && have > 0) restarted(); // server ignored Range, this attempt restarts

        await using var src = await res.Content.ReadAsStreamAsync(ct);
        await using var dst = new FileStream(part, append ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 1 << 20);
        var buf = new byte[1 << 16];
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            advanced(n);
        }
    }

    private async Task<T> Retry<T>(Func<Task<T>> op, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            // The exception of the last attempt and any cancellation propagate; with the defaults
            // this means at most three tries and two cancellable two-second waits.
            try { return await op(); }
            catch (Exception e) when (attempt < Attempts && e is not OperationCanceledException)
            {
                await Task.Delay(RetryDelay, ct);
            }
        }
    }
}
