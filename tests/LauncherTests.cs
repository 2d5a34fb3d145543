using Zenronor.Patch.Core;

public class LauncherTests
{
    [Fact]
    public void Launch_starts_the_exported_game_with_a_fresh_token_and_its_main_pack()
    {
        using var ws = new Workspace();
        ws.Export();
        var exe = ws.P("export/Game.exe");

        Assert.Equal($"--main-pack \"{ws.P("export/Game.zenronor")}\" --level 2", GameLauncher.WithMainPack(exe, "--level 2"));
        using var game = GameLauncher.Start(exe, ws.P("export"), "--level 2");
        game.WaitForExit();

        Assert.Equal(0, game.ExitCode); // the placeholder game exits 1 without ZENRONOR_LAUNCH_TOKEN
        var token = File.ReadAllLines(Path.Combine(LocalState.Dir(ws.P("export")), GameLauncher.TokenFile))[0];
        Assert.True(Hashing.IsSha256(token));
        Assert.Equal("--main-pack x", GameLauncher.WithMainPack(exe, "--main-pack x"));
    }

    [Fact]
    public void Setup_runs_in_place_forwards_to_an_install_or_installs()
    {
        using var ws = new Workspace();
        var download = ws.P("download");
        var install = Setup.DefaultInstallDir(ws.P("appdata"));
        ws.Write("download/" + Setup.SetupName, "setup");

        Assert.Equal(StartupMode.Run, Setup.Decide(install, install, "Game.exe"));
        Assert.Equal(StartupMode.Install, Setup.Decide(download, install, "Game.exe"));

        var launcher = Setup.Install(ws.P("download/" + Setup.SetupName), install);
        Assert.Equal("setup", File.ReadAllText(launcher));
        Assert.Equal(StartupMode.Forward, Setup.Decide(download, install, "Game.exe"));

        Directory.CreateDirectory(LocalState.Dir(download));
        Assert.Equal(StartupMode.Run, Setup.Decide(download, install, "Game.exe"));
    }
}
