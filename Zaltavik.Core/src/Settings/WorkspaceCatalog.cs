using System.IO;

namespace Zaltavik.Core.Settings;

/// <summary>
/// Everything the workspace list UI does — removing, editing and switching
/// between workspaces — as pure logic, so each rule is testable without a window.
/// </summary>
public static class WorkspaceCatalog
{
    public const string DefaultName = "Default";

    /// <summary>
    /// Brings a settings file to a usable state: every workspace has a unique
    /// identifier and the active workspace is one that exists, falling back to
    /// the first workspace.
    /// </summary>
    public static void Normalize(AppSettings settings)
    {
        // Ids are compared ordinally, while workspace names are compared case-insensitively
        // elsewhere.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var workspace in settings.Workspaces)
        {
            // Blank ids and later duplicates get a fresh id; the first workspace holding a given
            // id keeps it.
            if (string.IsNullOrWhiteSpace(workspace.Id) || !seen.Add(workspace.Id))
            {
                workspace.Id = Workspace.NewId();
                seen.Add(workspace.Id);
            }
        }

        var active = GetActive(settings);
        if (active is null && settings.Workspaces.Count > 0)
            active = settings.Workspaces[0];

        // With an empty list the active name becomes null.
        settings.ActiveWorkspace = active?.Name;
    }

    /// <summary>The workspace the app is on, matched by name.</summary>
    public static Workspace? GetActive(AppSettings settings) =>
        settings.Workspaces.FirstOrDefault(w => NameEquals(w.Name, settings.ActiveWorkspace));

    /// <summary>
    /// Switches to the named workspace. Returns false when there is no workspace
    /// with that name, leaving the current one active.
    /// </summary>
    public static bool Activate(AppSettings settings, string name)
    {
        // Case-insensitive matching; the stored active name takes the workspace's own casing, not
        // the caller's.
        var workspace = settings.Workspaces.FirstOrDefault(w => NameEquals(w.Name, name));
        if (workspace is null)
            return false;

        settings.ActiveWorkspace = workspace.Name;
        return true;
    }

    /// <summary>
    /// Whether a workspace with this name and folder may be added or saved, and if
    /// not, why. Names are unique, as are folders.
    /// </summary>
    /// <param name="editing">The workspace being edited, so it does not collide
    /// with its own current name or path. Null when one is being added.</param>
    public static WorkspaceError Validate(
        AppSettings settings, string name, string path, Workspace? editing = null)
    {
        name = name.Trim();
        path = path.Trim();
        if (name.Length == 0)
            return WorkspaceError.NameEmpty;
        if (path.Length == 0)
            return WorkspaceError.PathEmpty;
        // Relative paths are refused because GetFullPath would resolve them against the current
        // directory.
        if (!Path.IsPathFullyQualified(path))
            return WorkspaceError.PathNotAbsolute;

        // Reference comparison, so only the exact instance being edited is excluded.
        var others = settings.Workspaces.Where(w => w != editing).ToList();

        if (others.Any(w => NameEquals(w.Name, name)))
            return WorkspaceError.NameTaken;

        var full = NormalizePath(path);
        // Paths are compared after full resolution with trailing separators removed, so
        // "C:\Notes\" and "c:\notes" collide.
        if (others.Any(w => !string.IsNullOrWhiteSpace(w.Path)
                            && string.Equals(NormalizePath(w.Path), full, StringComparison.OrdinalIgnoreCase)))
            return WorkspaceError.PathTaken;

        return WorkspaceError.None;
    }

    /// <summary>
    /// Removes a workspace, refusing to remove the last one or the active one.
    /// Only the stored list entry goes; the folder and its documents stay.
    /// </summary>
    public static bool Remove(AppSettings settings, Workspace workspace)
    {
        // The list is never allowed to become empty.
        if (settings.Workspaces.Count <= 1)
            return false;
        // The check is by name, matching the way the active workspace is stored.
        if (NameEquals(workspace.Name, settings.ActiveWorkspace))
            return false;

        return settings.Workspaces.Remove(workspace);
    }

    /// <summary>
    /// Applies an edited name and folder, keeping the active-name link intact when
    /// the workspace being edited is the active one. Changing the folder invalidates
    /// the workspace-specific MCP authorization, but not its advertised identity.
    /// </summary>
    public static void Update(AppSettings settings, Workspace workspace, string name, string path)
    {
        // Both are taken before the fields change, because the old name and path are needed to
        // compare.
        var wasActive = NameEquals(workspace.Name, settings.ActiveWorkspace);
        var moved = !SamePath(workspace.Path, path);

        // Name and path are trimmed but not validated here; Validate is expected to have run
        // first.
        workspace.Name = name.Trim();
        workspace.Path = path.Trim();

        if (wasActive)
            settings.ActiveWorkspace = workspace.Name;

        if (moved)
        {
            // A new folder gets no MCP access until it is granted again; the Id stays unchanged.
            workspace.McpEnabled = false;
            workspace.McpAllowCreate = false;
            workspace.McpAllowEdit = false;
            workspace.McpTagNewNotes = false;
            workspace.McpFocusedProject = string.Empty;
            workspace.McpFocusedScope = string.Empty;
        }
    }

    private static bool SamePath(string? a, string? b)
    {
        try
        {
            return string.Equals(
                NormalizePath(a ?? string.Empty),
                NormalizePath((b ?? string.Empty).Trim()),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be resolved counts as different, which resets MCP access.
            return false;
        }
    }

    private static bool NameEquals(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string NormalizePath(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
