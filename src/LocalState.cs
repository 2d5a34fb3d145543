namespace Zenronor.Patch.Core;

/// <summary>The launcher's state folder inside a game folder, the mark of an install.</summary>
public static class LocalState
{
    public static string Dir(string gameDir) => Path.Combine(gameDir, ".zenronor");
}
