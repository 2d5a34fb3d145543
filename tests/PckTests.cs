using Zenronor.Patch.Core;

public class PckTests
{
    [Theory]
    [InlineData(2u)]
    [InlineData(3u)]
    public void Read_and_Extract_give_back_the_files_of_a_pck(uint format)
    {
        using var ws = new Workspace();
        var pck = ws.P("a.pck");
        PckDiff.Write(pck, [format, 4, 3, 0], [
            new("project.godot", ws.P("project/project.godot"), 0, new FileInfo(ws.P("project/project.godot")).Length),
            new("music/theme.tres", ws.P("project/music/theme.tres"), 0, 5),
        ]);

        Assert.Equal(["project.godot", "music/theme.tres"], GodotPck.Read(pck).Select(e => e.Path));
        Assert.Equal(1, GodotPck.Extract(pck, p => p.StartsWith("music/"), ws.P("x")));
        Assert.Equal("tempo", File.ReadAllText(ws.P("x/music/theme.tres")));
        Assert.False(PckFormat.IsEncrypted(pck));
        var bytes = File.ReadAllBytes(pck);
        bytes[20] = 0; // no flags, as a Godot 4.3 export writes: offsets still count from the file base
        File.WriteAllBytes(pck, bytes);
        Assert.Equal(1, GodotPck.Extract(pck, p => p.StartsWith("music/"), ws.P("y")));
        Assert.Equal("tempo", File.ReadAllText(ws.P("y/music/theme.tres")));
        bytes[20] = 1; // the directory-encrypted flag
        File.WriteAllBytes(pck, bytes);
        Assert.True(PckFormat.IsEncrypted(pck));
    }

    [Fact]
    public void Reading_refuses_a_non_pck_a_truncated_pck_and_a_path_outside_the_target()
    {
        using var ws = new Workspace();
        var evil = ws.P("evil.pck");
        PckDiff.Write(evil, [3, 4, 4, 0], [new("../escaped.txt", ws.P("project/main.tscn"), 0, 4)]);
        Assert.Throws<InvalidDataException>(() => GodotPck.Extract(evil, _ => true, ws.P("x")));
        Assert.False(File.Exists(ws.P("escaped.txt")));

        Assert.Throws<InvalidDataException>(() => GodotPck.Read(ws.P("project/main.tscn")));
        var cut = ws.P("cut.pck");
        File.WriteAllBytes(cut, File.ReadAllBytes(evil)[..40]);
        Assert.ThrowsAny<IOException>(() => GodotPck.Read(cut));
    }
}
