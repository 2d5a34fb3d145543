// Stand-in for the Godot editor, which these machines lack: not Godot. It answers the three command shapes that
// GodotExport and ShaderVariants start, writing plain (unencrypted) pcks that GodotPck.Read reads:
//   --rendering-driver D --path P --export-release PRESET OUT   the game placeholder at OUT, and OUT's .pck
//   --rendering-driver D --path P --export-pack PRESET OUT      the preset's pck at OUT
//   --headless --path DIR --script res://pack.gd -- LIST        per "staging|out" line, a pck of staging's files
// A preset selects its export_files, or every file outside hidden folders for "all_resources", plus the project
// files matching include_filter, less those matching exclude_filter; a run under driver D adds the project's
// .godot/shader_cache/*.D.cache files, as Godot's shader baking would.
using Zenronor.Patch.Core;

namespace Godot;

public static class GodotStandIn
{
    /// <summary>Pck format 3, as Godot 4.4 writes it.</summary>
    private static readonly uint[] PckVersion = [3, 4, 4, 0];

    private const string Game = """
        #!/bin/sh
        # Placeholder game exported by the Godot stand-in (stubs/Godot).
        echo "game started with: $*"
        if [ -n "$ZENRONOR_LAUNCH_TOKEN" ]; then echo "launch token: set"; else echo "launch token: not set"; exit 1; fi

        """;

    public static int Main(string[] args) => Run(args);

    public static int Run(string[] args)
    {
        try
        {
            if (args is ["--rendering-driver", var driver, "--path", var project, "--export-release" or "--export-pack", var preset, var output])
                return Export(driver, project, preset, output, args[4] == "--export-release");
            if (args is ["--headless", "--path", _, "--script", "res://pack.gd", "--", var list])
                return PackList(list);
            return Fail("unknown arguments: " + string.Join(' ', args));
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return Fail(e.Message);
        }
    }

    private static int Export(string driver, string project, string presetName, string output, bool release)
    {
        var presets = ExportPresets.Load(Path.Combine(project, ExportPresets.FileName));
        if (ExportPresets.Find(presets, presetName) is not { } preset)
            return Fail($"no export preset '{presetName}' in {project}");

        var all = ContentFingerprint.ListProject(project);
        var files = preset.ExportFilter == "all_resources" ? new List<string>(all) : preset.ExportFiles;
        files.AddRange(all.Where(f => preset.IncludeFilters.Any(g => ExportPresets.FilterMatches(g, f))));
        files = files.Where(f => !preset.ExcludeFilters.Any(g => ExportPresets.FilterMatches(g, f))).ToList();
        var shaders = Path.Combine(project, ".godot", "shader_cache");
        if (Directory.Exists(shaders))
            files.AddRange(Directory.GetFiles(shaders, "*." + driver + ".cache").Select(f => PathRules.ToRel(project, f)));

        var pck = release ? Path.ChangeExtension(output, ".pck") : output;
        Pack(project, files.Distinct().Order(StringComparer.Ordinal), pck);
        if (release)
        {
            File.WriteAllText(output, Game);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(output, File.GetUnixFileMode(output) |
                    UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        }
        return 0;
    }

    private static int PackList(string list)
    {
        foreach (var line in File.ReadAllLines(list))
        {
            if (line.Trim().Split('|') is not [var staging, var output])
                continue;
            var files = Directory.GetFiles(staging, "*", SearchOption.AllDirectories).Select(f => PathRules.ToRel(staging, f));
            Pack(staging, files.Order(StringComparer.Ordinal), output);
        }
        return 0;
    }

    private static void Pack(string root, IEnumerable<string> files, string output)
    {
        var sources = (from rel in files
                       let path = Path.Combine(root, rel)
                       select new PckDiff.Source(rel, path, 0, new FileInfo(path).Length)).ToList();
        PckDiff.Write(output, PckVersion, sources);
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine("godot (stand-in): " + message);
        return 1;
    }
}
