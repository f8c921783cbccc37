namespace Zaltavik.Core.Clipboard.SmartFolders;

/// <summary>
/// Display names for common clipboard sources and the set of web browsers, keyed by
/// executable file name (case-insensitive).
/// </summary>
public static class KnownApplications
{
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chrome.exe"] = "Chrome",
        ["msedge.exe"] = "Edge",
        ["firefox.exe"] = "Firefox",
        ["brave.exe"] = "Brave",
        ["opera.exe"] = "Opera",
        ["vivaldi.exe"] = "Vivaldi",
        ["code.exe"] = "Visual Studio Code",
        ["devenv.exe"] = "Visual Studio",
        ["notepad.exe"] = "Notepad",
        ["notepad++.exe"] = "Notepad++",
        ["winword.exe"] = "Word",
        ["excel.exe"] = "Excel",
        ["powerpnt.exe"] = "PowerPoint",
        ["outlook.exe"] = "Outlook",
        ["ms-teams.exe"] = "Teams",
        ["teams.exe"] = "Teams",
        ["slack.exe"] = "Slack",
        ["explorer.exe"] = "File Explorer",
        ["windowsterminal.exe"] = "Terminal",
        ["powershell.exe"] = "PowerShell",
        ["pwsh.exe"] = "PowerShell",
        ["cmd.exe"] = "Command Prompt",
        ["ssms.exe"] = "SQL Server Management Studio",
    };

    private static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "opera.exe", "vivaldi.exe", "iexplore.exe",
    };

    /// <summary>
    /// The known name for <paramref name="exe"/>; otherwise the executable's file description,
    /// and failing that the file name without its extension.
    /// </summary>
    public static string FriendlyName(string exe, string? description) =>
        Names.TryGetValue(exe, out var name) ? name
        : !string.IsNullOrWhiteSpace(description) ? description.Trim()
        : Path.GetFileNameWithoutExtension(exe);

    public static bool IsBrowser(string exe) => Browsers.Contains(exe);
}
