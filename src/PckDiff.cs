using System.Security.Cryptography;
using System.Text;

namespace Zenronor.Patch.Core;

/// <summary>Delta packs: a pck of the entries that changed since a kept index, and the writing of a pck.</summary>
public static class PckDiff
{
    private const uint Magic = 0x43504447;
    private const uint RelFileBase = 2;

    /// <summary>A file to store in a pck: its res-relative path and where its bytes are.</summary>
    public sealed record Source(string Path, string File, long Offset, long Size);

    /// <summary>
    /// Writes to <paramref name="output"/> one pck of every entry of the new packs that the kept index lacks or
    /// holds other bytes for; false, writing nothing, when no entry changed.
    /// </summary>
    public static bool WriteDelta(IReadOnlyList<(PckIndex Index, string Path)> inputs, string output)
    {
        var changed = new List<Source>();
        foreach (var (kept, pack) in inputs)
        {
            var old = kept.Entries.ToDictionary(e => e.Path, e => e.Sha256);
            using var f = File.OpenRead(pack);
            foreach (var e in GodotPck.Read(pack))
                if (!old.TryGetValue(e.Path, out var sha) || sha != PckIndex.HashRange(f, e.Offset, e.Size))
                    changed.Add(new Source(e.Path, pack, e.Offset, e.Size));
        }
        if (changed.Count == 0)
            return false;
        Write(output, PckFormat.Version(inputs[0].Path), changed);
        return true;
    }

    /// <summary>
    /// Writes a pck of <paramref name="files"/> under res://, offsets relative to the file base; version is the
    /// format and the Godot major, minor and patch. Format 2 keeps the directory after the header, 3 and later at the end.
    /// </summary>
    public static void Write(string output, uint[] version, IReadOnlyList<Source> files)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        using var o = File.Create(output);
        using var w = new BinaryWriter(o);
        w.Write(Magic);
        foreach (var v in version)
            w.Write(v);
        w.Write(RelFileBase);
        var baseAt = o.Position;
        w.Write(0L);
        if (version[0] >= 3)
            w.Write(0L); // directory offset
        w.Write(new byte[16 * sizeof(uint)]); // reserved

        long fileBase, dirOffset = 0;
        if (version[0] < 3)
        {
            WriteDirectory(w, files);
            fileBase = o.Position;
            WriteData(w, files);
        }
        else
        {
            fileBase = o.Position;
            WriteData(w, files);
            dirOffset = o.Position;
            WriteDirectory(w, files);
        }
        o.Position = baseAt;
        w.Write(fileBase);
        if (version[0] >= 3)
            w.Write(dirOffset);
    }

    private static void WriteDirectory(BinaryWriter w, IReadOnlyList<Source> files)
    {
        w.Write(files.Count);
        var offset = 0L;
        foreach (var f in files)
        {
            var name = Encoding.UTF8.GetBytes("res://" + f.Path);
            var padded = (name.Length + 3) / 4 * 4;
            w.Write(padded);
            w.Write(name);
            w.Write(new byte[padded - name.Length]);
            w.Write(offset);
            w.Write(f.Size);
            using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
            using (var s = File.OpenRead(f.File))
                PckIndex.Copy(s, f.Offset, f.Size, chunk => md5.AppendData(chunk));
            w.Write(md5.GetHashAndReset());
            w.Write(0u); // flags
            offset += f.Size;
        }
    }

    private static void WriteData(BinaryWriter w, IReadOnlyList<Source> files)
    {
        foreach (var f in files)
        {
            using var s = File.OpenRead(f.File);
            PckIndex.Copy(s, f.Offset, f.Size, chunk => w.Write(chunk));
        }
    }
}
