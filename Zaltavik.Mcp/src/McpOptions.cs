namespace Zaltavik.Mcp;

using System;
using System.Collections.Generic;
using System.IO;
using Zaltavik.Core.Settings;

/// <summary>
/// Command-line options; the log, request log and backup locations fall back to the settings file's
/// folder when not given.
/// </summary>
public sealed record McpOptions(
    string? RootOverride,
    string SettingsPath,
    string? LogPath = null,
    string? BackupPath = null)
{
    /// <summary>
    /// Default location under the user's roaming application data folder.
    /// </summary>
    public static string DefaultSettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zaltavik", "settings.json");

    /// <summary>The operational log sitting next to the settings file.</summary>
    public string EffectiveLogPath => LogPath
        ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(SettingsPath))!, "mcp.log");

    /// <summary>The per-request audit log next to the settings file or --log directory.</summary>
    public string EffectiveRequestLogPath => LogPath is { } p
        ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(p))!, "mcp-requests.log")
        : McpRequestLog.PathFor(SettingsPath);

    /// <summary>Rollback copies of notes the AI changed or deleted.</summary>
    public string EffectiveBackupPath => BackupPath
        ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(SettingsPath))!, "mcp-backups");

    public static McpOptions Parse(IReadOnlyList<string> args)
    {
        string? rootOverride = null;
        string? logPath = null;
        string? backupPath = null;
        var settingsPath = DefaultSettingsPath;

        for (int i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                // A flag given as the last argument has no value and is skipped; unknown arguments
                // are ignored, and a repeated flag keeps its last value.
                case "--root" when i + 1 < args.Count:
                    rootOverride = args[++i];
                    break;
                case "--settings" when i + 1 < args.Count:
                    settingsPath = args[++i];
                    break;
                case "--backups" when i + 1 < args.Count:
                    backupPath = args[++i];
                    break;
                case "--log" when i + 1 < args.Count:
                    logPath = args[++i];
                    break;
            }
        }

        // RootOverride stays null when --root is absent.
        return new McpOptions(rootOverride, settingsPath, logPath, backupPath);
    }
}
