using Zenronor.Patch.Core;

public class ExportTests
{
    [Fact]
    public void Export_reuses_unchanged_content_packs_and_re_exports_forced_ones()
    {
        using var ws = new Workspace(exportWorkers: 2);
        var first = ws.Export();
        Assert.Equal(["levels", "music"], first.Exported.Order());
        Assert.True(File.Exists(ws.P("export/Game.zenronor")));
        Assert.False(File.Exists(ws.P("export/Game.pck")));
        Assert.Contains(GodotPck.Read(ws.P("export/content/levels.pck")), e => e.Path == "levels/a.tscn");
        new ReleaseBuilder(ws.Config, ws.Log.Enqueue).Build("", false);

        var second = ws.Export();
        Assert.Empty(second.Exported);
        Assert.Equal(["levels", "music"], second.Reused.Order());

        var forced = ws.Export("--force-content", "music");
        Assert.Equal(["music"], forced.Exported);
        Assert.Equal(["levels"], forced.Reused);
        Assert.True(File.Exists(Path.Combine(ProjectMirror.PathOf(ws.Config, "export1"), "music/theme.tres")));
        Assert.Contains("\"music\"", File.ReadAllText(ws.P("state/" + ContentPackStore.PendingFile)));
    }

    [Fact]
    public void Shader_variants_pack_the_driver_caches_and_reuse_them_when_unchanged()
    {
        using var ws = new Workspace(shaderDrivers: ["Vulkan"]);
        Directory.CreateDirectory(ws.P("export/content"));
        var packed = 0;
        int Packer(ExportCommand cmd) { packed++; Workspace.Godot(cmd); return 0; }
        Dictionary<string, ContentPackRecord> Start(IReadOnlyDictionary<string, ContentPackRecord> previous) =>
            ShaderVariants.Start(ws.Config, new Dictionary<string, string> { ["levels"] = "fp" }, previous,
                new ContentExportOptions(), ws.Log.Enqueue, Workspace.Godot, Packer).Result;

        var records = Start(new Dictionary<string, ContentPackRecord>());
        var pack = ShaderVariants.PackPath(ws.Config, "vulkan");
        Assert.Equal([".godot/shader_cache/main.vulkan.cache"], GodotPck.Read(pack).Select(e => e.Path));
        Assert.Equal(Hashing.Sha256File(pack), records["shaders.vulkan"].Sha256);

        Assert.Equal(records["shaders.vulkan"], Start(records)["shaders.vulkan"]);
        Assert.Equal(1, packed);
    }

    [Fact]
    public void Fingerprint_follows_references_and_is_stable_for_an_unchanged_tree()
    {
        using var ws = new Workspace();
        var preset = ExportPresets.Find(GodotExport.LoadPresets(ws.Config)!, "content-levels")!;
        string Fingerprint() => ContentFingerprint.Compute(ws.P("project"), preset, "godot",
            new HashCache(ws.P("state/hash-cache.json"))).Value;

        var before = Fingerprint();
        Assert.Equal(before, Fingerprint());
        ws.Write("project/shared/look.tres", "color = blue\n");
        Assert.NotEqual(before, Fingerprint());
    }
}
