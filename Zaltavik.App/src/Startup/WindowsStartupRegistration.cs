using Microsoft.Win32;

namespace Zaltavik.App.Startup;

/// <summary> Manages Zaltavik's per-user Windows startup entry in the Registry.</summary>
public static class WindowsStartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Zaltavik";

    /// <summary>Passed when the app starts at sign-in, so it stays in the tray instead of showing the window.</summary>
    public const string BackgroundArgument = "--background";

    /// <summary>True when a Zaltavik startup entry exists for the current user.</summary>
    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // Only a string value counts as enabled.
        return key?.GetValue(ValueName) is string;
    }

    /// <summary>Creates or removes Zaltavik's startup entry.</summary>
    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (enabled)
            key.SetValue(ValueName, Command());
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    /// <summary>Rewrites an existing entry with the background argument. Never creates one - that is the user's choice.</summary>
    public static void EnsureBackgroundArgument()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // The ordinal Contains check leaves entries that already carry the argument untouched, so
        // repeated starts do not rewrite it.
        if (key?.GetValue(ValueName) is string existing && !existing.Contains(BackgroundArgument, StringComparison.Ordinal))
            key.SetValue(ValueName, Command());
    }

    private static string Command()
    {
        // Quoted so paths with spaces survive, e.g. "C:\Program Files\App\x.exe" --background.
        var path = Environment.ProcessPath
            ?? throw new InvalidOperationException("The path of the executable is unknown.");
        return $"\"{path}\" {BackgroundArgument}";
    }
}
