using System.IO;

namespace Zaltavik.Core.Settings;

/// <summary>
/// Where a workspace begins life on disk. A brand-new one makes its own folder
/// from the name and a place the user picks; an existing one is opened as-is,
/// recognised by Zaltavik's own <c>.zaltavik-workspace.json</c> or its folder layout.
/// </summary>
public static class WorkspaceLocation
{
    /// <summary>
    /// A workspace's name recast as a folder: characters the file system refuses
    /// replaced with underscores, and trailing dots and spaces cut, which Win32
    /// drops from the path they are attached to. Empty when nothing survives.
    /// </summary>
    public static string ToFolderName(string name)
    {
        // The invalid character set depends on the platform, so the same name can map to different
        // folders on Windows and Unix.
        var invalid = Path.GetInvalidFileNameChars();
        var folder = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // Trimming again after replacement means "Notes. " and "Notes..." both become "Notes", and
        // "..." becomes empty.
        return folder.Trim().TrimEnd('.', ' ');
    }

    /// <summary>
    /// The folder a new workspace would sit at inside <paramref name="parent"/>,
    /// or empty when the two cannot make one. A relative path would be swallowed by
    /// the application directory without complaint — `Directory.Exists` is
    /// cwd-relative — and turn away a name that is perfectly free.
    /// </summary>
    public static string CombineForNew(string parent, string name)
    {
        parent = parent.Trim();
        var folder = ToFolderName(name);
        // An empty parent, a name with no usable characters, or a relative parent all give an
        // empty result.
        if (parent.Length == 0 || folder.Length == 0 || !Path.IsPathFullyQualified(parent))
            return string.Empty;

        return Path.Combine(parent, folder);
    }

    /// <summary>What is at a candidate workspace folder.</summary>
    public static FolderState Inspect(string path)
    {
        // Each probe is a separate disk check, so the answer can change between calls.
        if (!Directory.Exists(path))
            return FolderState.Missing;

        if (File.Exists(Path.Combine(path, ".zaltavik-workspace.json")))
            return FolderState.Workspace;

        // A repository written before the state file existed holds this pair of folders.
        if (Directory.Exists(Path.Combine(path, "snippets")) &&
            Directory.Exists(Path.Combine(path, "vault")))
            return FolderState.Workspace;

        // Enumeration stops at the first entry found.
        return Directory.EnumerateFileSystemEntries(path).Any()
            ? FolderState.NotEmpty
            : FolderState.Empty;
    }

    /// <summary>
    /// Whether <paramref name="path"/> names a folder already used by a workspace —
    /// or any folder beneath one. A repository there would adopt every document it
    /// holds, so the list never grows one for it.
    /// </summary>
    public static bool IsInsideWorkspace(AppSettings settings, string path)
    {
        string full;
        try
        {
            // Trailing separators are removed so a root and its exact folder compare equal below.
            full = Path.GetFullPath(path.Trim())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        foreach (var workspace in settings.Workspaces)
        {
            var known = workspace.Path;
            // Blank or relative stored paths are skipped rather than resolved against the current
            // directory.
            if (string.IsNullOrWhiteSpace(known) || !Path.IsPathFullyQualified(known))
                continue;

            var root = Path.GetFullPath(known)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (full.Equals(root, StringComparison.OrdinalIgnoreCase))
                return true;
            // The separator is appended so "C:\Notes2" is not treated as inside "C:\Notes".
            if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // A folder missing from the list may still hold a workspace; walk up its
        // ancestors looking for one.
        for (var current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            try
            {
                if (Inspect(current) == FolderState.Workspace)
                    return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable ancestor vouches for nothing; keep climbing.
            }
        }

        return false;
    }

    /// <summary>
    /// The name a workspace at <paramref name="folderPath"/> should start with: its
    /// own folder name — its identity, since workspaces are identified by name —
    /// unless a workspace already has it, in which case the first free "name 2",
    /// "name 3", … rather than an error the user cannot act on here.
    /// </summary>
    public static string SuggestName(
        AppSettings settings, string folderPath, string? preferred = null)
    {
        // Trailing slashes are removed first; otherwise GetFileName of "C:\Notes\" would be empty.
        var basis = string.IsNullOrWhiteSpace(preferred)
            ? Path.GetFileName(folderPath.TrimEnd('\\', '/'))
            : preferred.Trim();
        // A drive root or blank preferred name falls back to "Workspace".
        if (basis.Length == 0)
            basis = "Workspace";

        var name = basis;
        // Suffixes start at 2: with "Notes" and "Notes 2" taken, the result is "Notes 3".
        var n = 2;
        while (settings.Workspaces.Any(w =>
                   string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            name = $"{basis} {n}";
            n++;
        }

        return name;
    }
}
