namespace Zenronor.Patch.Core;

/// <summary>The settings of zenronor-publish.json (camelCase keys).</summary>
public sealed class PublishConfig
{
    /// <summary>The Godot project folder.</summary>
    public string? Project { get; init; }
    /// <summary>The Godot editor executable that exports.</summary>
    public string Godot { get; init; } = "";
    public string ExportDir { get; init; } = "";
    /// <summary>File name of the exported game executable, the manifest's launch target.</summary>
    public string Launch { get; init; } = "";
    /// <summary>Export preset of the main pack.</summary>
    public string? Preset { get; init; }
    public string PackExtension { get; init; } = ".pck";
    public string MainPackExtension { get; init; } = ".pck";
    public List<string> ContentPacks { get; init; } = [];
    public List<string> ShaderDrivers { get; init; } = [];
    public int ExportWorkers { get; init; } = 1;
    /// <summary>Local state folder: snapshots, fingerprints, caches, mirrors.</summary>
    public string State { get; init; } = "";
    /// <summary>The patch folder: blobs/, releases/, manifest.json.</summary>
    public string Out { get; init; } = "";
    /// <summary>PEM private key that signs manifests and packs.</summary>
    public string? KeyPath { get; init; }
    public List<string> Sources { get; init; } = [];
    public List<string> Exclude { get; init; } = [];
    /// <summary>Globs of the packs shipped as delta packs.</summary>
    public List<string> DeltaPacks { get; init; } = [];
    /// <summary>Source-relative path of the launcher exe published as ZenroNor-Setup.exe.</summary>
    public string? Launcher { get; init; }
}

/// <summary>Key prefixes in the R2 bucket; each ends with "/".</summary>
public sealed record UploadConfig(string Prefix, string DownloadsPrefix);
