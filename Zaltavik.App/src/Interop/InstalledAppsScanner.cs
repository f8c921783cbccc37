using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Zaltavik.Core.Clipboard.SmartFolders;

namespace Zaltavik.App.Interop;

/// <summary>An installed application, found by its executable.</summary>
/// <param name="Name">The user-facing name.</param>
/// <param name="ExecutableName">The executable's file name, as the capture filter stores it.</param>
/// <param name="Path">The executable's full path.</param>
public sealed record InstalledApp(string Name, string ExecutableName, string Path);

/// <summary>
/// Lists installed applications from the registry: the App Paths registrations and the
/// uninstall entries that name their executable as icon.
/// </summary>
public static class InstalledAppsScanner
{
    private const string AppPathsKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UninstallKey32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>One entry per executable name, in no particular order. Slow: run it off the UI thread.</summary>
    public static IReadOnlyList<InstalledApp> Scan()
    {
        var found = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using (var appPaths = hive.OpenSubKey(AppPathsKey))
            {
                foreach (var executable in appPaths?.GetSubKeyNames() ?? [])
                {
                    if (executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        && ClipboardSourceResolver.AppPath(hive, executable) is { } path)
                        Add(found, path, null);
                }
            }

            foreach (var uninstallPath in new[] { UninstallKey, UninstallKey32 })
            {
                using var uninstall = hive.OpenSubKey(uninstallPath);
                foreach (var name in uninstall?.GetSubKeyNames() ?? [])
                {
                    using var entry = uninstall!.OpenSubKey(name);
                    // DisplayIcon is "path" or "path,index"; only an executable names the app itself.
                    var icon = (entry?.GetValue("DisplayIcon") as string)?.Split(',')[0].Trim().Trim('"');
                    if (icon is not null && icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(icon))
                        Add(found, icon, entry!.GetValue("DisplayName") as string);
                }
            }
        }
        return [.. found.Values];
    }

    /// <summary>The first sighting of an executable wins; the App Paths entries come first.</summary>
    private static void Add(Dictionary<string, InstalledApp> found, string path, string? displayName)
    {
        var executable = Path.GetFileName(path);
        if (found.ContainsKey(executable))
            return;
        // The same naming as the Applications smart folder: known name, file description, file name.
        var description = string.IsNullOrWhiteSpace(displayName) ? FileVersionInfo.GetVersionInfo(path).FileDescription : displayName;
        found[executable] = new InstalledApp(KnownApplications.FriendlyName(executable, description), executable, path);
    }
}
