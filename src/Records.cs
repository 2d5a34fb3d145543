namespace Zenronor.Patch.Core;

/// <summary>One Godot run: the executable, its arguments and the file it must produce.</summary>
public sealed record ExportCommand(string Exe, IReadOnlyList<string> Args, string Output);

/// <summary>The content packs an export run exported and the ones it reused.</summary>
public sealed record ContentExportResult(List<string> Exported, List<string> Reused);

public sealed record ContentFingerprintResult(string Value, int Files, long Bytes);

/// <summary>What a release recorded for a content pack: its inputs' fingerprint and its bytes.</summary>
public sealed record ContentPackRecord(string Fingerprint, string Sha256, long Size, int Files);

/// <summary>A published release, the patch-folder files written, and the delta pack's path if one was built.</summary>
public sealed record PublishResult(Manifest Manifest, List<string> Uploads, string? DeltaPack);

public enum StartupMode { Run, Forward, Install }
