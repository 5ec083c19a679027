using System.IO;

namespace CtrlScope.Services;

/// <summary>
/// Start with Windows through a shortcut in the user's Startup folder.
/// </summary>
public static class StartupShortcutService
{
    private static string ShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Startup),
        "CtrlScope.lnk");

    public static bool IsEnabled => File.Exists(ShortcutPath);

    public static void Enable()
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell を利用できません。");
        var target = Environment.ProcessPath
            ?? throw new InvalidOperationException("実行ファイルの場所を取得できません。");

        // Late-bound, so no interop assembly for the shell is needed.
        dynamic shell = Activator.CreateInstance(shellType)
            ?? throw new InvalidOperationException("WScript.Shell を利用できません。");
        dynamic shortcut = shell.CreateShortcut(ShortcutPath);
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = Path.GetDirectoryName(target);
        shortcut.Save();
    }

    public static void Disable()
    {
        if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath);
    }
}
