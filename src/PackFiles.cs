namespace Zenronor.Patch.Core;

/// <summary>Godot packs by extension: ".pck", and ".zenronor", the main pack the launcher mounts.</summary>
public static class PackFiles
{
    private static readonly string[] Extensions = [".pck", ".zenronor"];
    private const string SignatureSuffix = ".sig";

    public static bool IsPack(string path) => StripExtension(path) is not null;

    /// <summary>A pack's signature: the pack's path + ".sig".</summary>
    public static bool IsPackSignature(string path) =>
        path.EndsWith(SignatureSuffix, StringComparison.OrdinalIgnoreCase) && IsPack(path[..^SignatureSuffix.Length]);

    /// <summary>The path without its pack extension; null when it is not a pack.</summary>
    public static string? StripExtension(string path) =>
        Extensions.FirstOrDefault(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase)) is { } ext
            ? path[..^ext.Length]
            : null;
}
