using System.Diagnostics;
using System.Security.Cryptography;

namespace Zenronor.Patch.Core;

/// Starts the game exe passing --main-pack so it mounts the sibling .zenronor.
public static class GameLauncher
{
    public const string TokenEnvVar = "ZENRONOR_LAUNCH_TOKEN";
    public const string TokenFile = "launch.token";

    public static string WithMainPack(string exePath, string arguments)
    {
        string pack = Path.ChangeExtension(exePath, ".zenronor");
        // Without a sibling pack, the arguments pass through unchanged. A --main-pack already
        // given by the caller is kept rather than doubled.
        return !File.Exists(pack) || arguments.Contains("--main-pack", StringComparison.Ordinal)
            ? arguments
            : $"--main-pack \"{pack}\"" + (arguments.Length > 0 ? " " + arguments : "");
    }

    public static Process Start(string exePath, string gameDir, string arguments)
    {
        // 32 random bytes give 64 lowercase hex characters.
        string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        // Hand the exe a fresh launch token (rotated every launch) through the environment
        // and a timestamped state file. Never put the token in argv.
        string stateDir = LocalState.Dir(gameDir);
        Directory.CreateDirectory(stateDir);
        // The file holds the token line, then the Unix-seconds line.
        File.WriteAllText(Path.Combine(stateDir, TokenFile),
            token + "\n" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "\n");

        ProcessStartInfo psi = new(exePath)
        {
            WorkingDirectory = gameDir,
            UseShellExecute = false,
            Arguments = WithMainPack(exePath, arguments),
        };
        // Environment is applied only because UseShellExecute is false.
        psi.Environment[TokenEnvVar] = token;
        return Process.Start(psi) ?? throw new InvalidOperationException("cannot start " + exePath);
    }
}
