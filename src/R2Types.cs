namespace Zenronor.Patch.Core;

public sealed record R2Credentials(string AccessKeyId, string SecretAccessKey);

public sealed record ObjectMeta(string ContentType, string CacheControl, string? ContentDisposition);

/// <summary>One object of an upload plan; LocalPath is null for a blob only the bucket may hold.</summary>
public sealed record R2Item(string Key, string? LocalPath, ObjectMeta Meta, bool SkipIfExists, R2Phase Phase);

public sealed record R2Summary(int Uploaded, int Skipped, long Bytes);

/// <summary>Upload phases, published in this order.</summary>
public enum R2Phase { Content, Manifest, After }

/// <summary>The bucket an upload plan is published to.</summary>
public interface IObjectStore
{
    /// <summary>The object's size, or null when it does not exist.</summary>
    Task<long?> HeadAsync(string key, CancellationToken ct);
    Task PutFileAsync(string key, string localPath, ObjectMeta meta, CancellationToken ct);
}
