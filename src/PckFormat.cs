namespace Zenronor.Patch.Core;

/// <summary>Facts of a Godot pck's header and directory, as GodotPck reads them.</summary>
public static class PckFormat
{
    /// <summary>Whether the pck's directory, or any file in it, is encrypted.</summary>
    public static bool IsEncrypted(string path)
    {
        try
        {
            GodotPck.Read(path);
            return false;
        }
        catch (InvalidDataException e) when (e.Message.EndsWith(" is encrypted", StringComparison.Ordinal))
        {
            // GodotPck.Read refuses an encrypted directory or file with this message.
            return true;
        }
    }

    /// <summary>The pck's format version and the Godot version (major, minor, patch) that wrote it.</summary>
    public static uint[] Version(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        r.ReadUInt32(); // magic
        return [r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32()];
    }
}
