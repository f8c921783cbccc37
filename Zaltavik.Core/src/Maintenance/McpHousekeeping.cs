using Zaltavik.Core.Settings;

namespace Zaltavik.Core.Maintenance;

/// <summary>
/// Everything the MCP server leaves behind: the backup files under
/// <see cref="McpHousekeeping.BackupFolderName"/> and the request log. The
/// backups restore nothing, so neither does anything here.
/// </summary>
public sealed record McpLeftovers(IReadOnlyList<string> BackupFiles, long BackupBytes, long LogBytes);

/// <summary>The MCP server's own settings-folder housekeeping. See <see cref="McpLeftovers"/>.</summary>
public static class McpHousekeeping
{
    /// <summary>Where MCP backups live - <c>mcp-backups</c> next to the settings file.</summary>
    public const string BackupFolderName = "mcp-backups";

    public const int DefaultBackupDays = 30;

    /// <summary>
    /// Backups whose last-write time is at least <paramref name="backupDays"/>
    /// days old. Passing <c>0</c> counts every backup - used when age-based
    /// deletion is switched off. Only ever files below <c>mcp-backups</c>.
    /// </summary>
    public static McpLeftovers Find(string settingsPath, int backupDays, DateTime now)
    {
        var settingsFolder = Path.GetDirectoryName(Path.GetFullPath(settingsPath))!;
        var folder = Path.Combine(settingsFolder, BackupFolderName);

        var files = new List<string>();
        long bytes = 0;

        if (Directory.Exists(folder))
        {
            // Negative days clamp to zero, so the cutoff is never later than now.
            var cutoff = now.AddDays(-Math.Max(0, backupDays));
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                var info = new FileInfo(file);
                // Local last-write time is compared with now, so the caller must pass local time;
                // a file exactly at the cutoff is included.
                if (info.LastWriteTime <= cutoff)
                {
                    files.Add(file);
                    bytes += info.Length;
                }
            }
        }

        var log = McpRequestLog.PathFor(settingsPath);
        long logBytes = 0;
        // Only the live log and its single ".1" rotation count; older names are never looked at.
        foreach (var rotation in new[] { log, log + ".1" })
            if (File.Exists(rotation))
                logBytes += new FileInfo(rotation).Length;

        return new McpLeftovers(files, bytes, logBytes);
    }

    /// <summary>Deletes exactly the listed files, then any folders this left empty.</summary>
    /// <remarks>
    /// Accepts only names below <c>mcp-backups</c>: any path outside the folder
    /// is ignored rather than trusted.
    /// </remarks>
    public static int DeleteBackups(string settingsPath, IReadOnlyList<string> files)
    {
        var root = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(settingsPath))!, BackupFolderName));

        var deleted = 0;
        foreach (var file in files)
        {
            var full = Path.GetFullPath(file);
            // The trailing separator stops a folder such as "mcp-backups-old" from passing as
            // inside the backup folder.
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                File.Delete(full);
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Locked now (Explorer open on it, an editor) - skip it;
                // the next run picks it up.
            }
        }

        if (Directory.Exists(root))
        {
            // Deepest folders first, so each parent is empty by the time
            // its own turn comes.
            foreach (var folder in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                         .OrderByDescending(f => f.Length))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(folder).Any())
                        Directory.Delete(folder);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        return deleted;
    }

    /// <summary>
    /// Deletes the MCP request log and its rotated predecessor.
    /// </summary>
    /// <remarks>
    /// Routed through <see cref="McpRequestLog.Clear"/>, which owns the log file.
    /// </remarks>
    public static void ClearLog(string settingsPath) =>
        McpRequestLog.Clear(McpRequestLog.PathFor(settingsPath));
}
