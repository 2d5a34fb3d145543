namespace Zenronor.Patch.Core;

/// <summary>
/// Раскладка установки: выбор режима запуска ZenroNor-Setup.exe и сам перенос лаунчера — без UI и без
/// процессов, чтобы все ветки тестировались без GUI. Порядок правил: папка = установка → запуск
/// на месте; рядом уже есть установка → запуск на месте; в папке установки есть лаунчер →
/// переслать запуск ему; иначе → установить.
/// </summary>
public static class Setup
{
    /// <summary>Имя файла лаунчера в папке установки.</summary>
    public const string LauncherName = "ZenroNorLauncher.exe";

    /// <summary>Имя файла setup в выходном каталоге.</summary>
    public const string SetupName = "ZenroNor-Setup.exe";

    public const string ProductName = "ZenroNor";

    /// <summary>Путь установки по умолчанию: %LocalAppData%\ZenroNor — папка пользователя, без прав администратора.</summary>
    public static string DefaultInstallDir(string localAppData) =>
        Path.Combine(localAppData, ProductName);

    public static StartupMode Decide(string exeDir, string installDir, string launchExe)
    {
        // Full paths are compared ignoring case and a trailing separator, so "C:\Games\ZenroNor\"
        // matches "c:\games\zenronor".
        if (SamePath(exeDir, installDir))
            return StartupMode.Run;
        // рядом с самим setup уже есть установка — запуск на месте.
        if (Directory.Exists(Path.Combine(exeDir, ".zenronor")) || File.Exists(Path.Combine(exeDir, launchExe)))
            return StartupMode.Run;
        // Forward is chosen only when the launcher exists under its fixed LauncherName, not under
        // launchExe.
        return File.Exists(Path.Combine(installDir, LauncherName))
            ? StartupMode.Forward
            : StartupMode.Install;
    }

    /// <summary>Раскладывает лаунчер в установочную папку; возвращает целевой путь.</summary>
    public static string Install(string sourceExe, string installDir)
    {
        Directory.CreateDirectory(installDir);
        var target = Path.Combine(installDir, LauncherName);
        // An existing launcher in the install folder is overwritten.
        File.Copy(sourceExe, target, true);
        return target;
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
}
