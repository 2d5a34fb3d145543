/*
 * Builds, under a fresh temp folder, a Godot project with three export presets, a launcher file, a
 * new P-256 signing key and a PublishConfig pointing at all of them. The game preset excludes
 * levels and music, which are left to the two content presets. Export runs the exporter with Godot
 * commands executed in-process, and Release calls Export before ReleaseBuilder.Build. Dispose
 * deletes the whole folder.
 */
using System.Security.Cryptography;
using Godot;
using Zenronor.Patch.Core;

/// A temporary folder holding a small Godot project, its publish settings and a signing key.
sealed class Workspace : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("zenronor-").FullName;
    /// <summary>
    /// The log is a concurrent queue, so export workers running in parallel can append messages to
    /// it.
    /// </summary>
    public readonly System.Collections.Concurrent.ConcurrentQueue<string> Log = new();
    public readonly PublishConfig Config;

    public Workspace(int exportWorkers = 1, List<string>? shaderDrivers = null, string packExtension = ".pck")
    {
        Write("project/project.godot", "config_version=5\n\n[rendering]\n");
        Write("project/export_presets.cfg", """
            [preset.0]
            name="game"
            export_filter="all_resources"
            exclude_filter="levels/*, music/*"
            [preset.1]
            name="content-levels"
            export_filter="resources"
            include_filter="levels/*"
            [preset.2]
            name="content-music"
            export_filter="resources"
            export_files=PackedStringArray("res://music/theme.tres")

            """);
        // main.tscn references a level, and that level references a shared resource, so
        // dependencies cross from the game into a content pack.
        Write("project/main.tscn", "[ext_resource path=\"res://levels/a.tscn\"]\n");
        Write("project/levels/a.tscn", "[ext_resource path=\"res://shared/look.tres\"]\n");
        Write("project/shared/look.tres", "color = red\n");
        Write("project/music/theme.tres", "tempo = 120\n");
        // Shader caches for two drivers let tests pick which ones ship through ShaderDrivers.
        Write("project/.godot/shader_cache/main.vulkan.cache", "vulkan pipeline");
        Write("project/.godot/shader_cache/main.d3d12.cache", "d3d12 pipeline");
        Write("export/ZenroNorLauncher.exe", "launcher");
        Write("key.pem", ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportECPrivateKeyPem());
        // The DeltaPacks glob uses the same extension as the content packs, so every content pack
        // is eligible for delta publishing.
        Config = new PublishConfig
        {
            Godot = "godot", Project = P("project"), Preset = "game", ExportDir = P("export"), Launch = "Game.exe",
            PackExtension = packExtension, MainPackExtension = ".zenronor", ExportWorkers = exportWorkers, ShaderDrivers = shaderDrivers ?? [],
            State = P("state"), Out = P("out"), KeyPath = P("key.pem"), Sources = [P("export")],
            DeltaPacks = ["content/*" + packExtension], Launcher = "ZenroNorLauncher.exe",
        };
    }

    public string P(string rel) => Path.Combine(Root, rel);

    public void Write(string rel, string text)
    {
        // Parent folders are created first so nested relative paths can be written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(P(rel))!);
        File.WriteAllText(P(rel), text);
    }

    /// Runs a Godot command in the stand-in, in this process.
    public static void Godot(ExportCommand cmd) => Assert.Equal(0, GodotStandIn.Run([.. cmd.Args]));

    public ContentExportResult Export(params string[] args) =>
        GodotExport.Run(Config, true, Log.Enqueue, ContentExportOptions.FromArgs(args), Godot);

    /// Exports the project and builds a release of it.
    public PublishResult Release(string notes = "")
    {
        Export();
        // Build runs only after Export, because it reads the exported files under ExportDir.
        return new ReleaseBuilder(Config, Log.Enqueue).Build(notes, false);
    }

    public void Dispose() => Directory.Delete(Root, true);
}
