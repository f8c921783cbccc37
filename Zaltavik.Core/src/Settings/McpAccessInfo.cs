namespace Zaltavik.Core.Settings;

/// <summary>
/// What the MCP server may do in the active workspace, as the activity panel shows it: whether it
/// is on, the focus the user locked it to, and the write switches in effect.
/// </summary>
/// <param name="Workspace">The active workspace's name, as the request log records it.</param>
/// <param name="FocusText">The locked project and its scope ("project › folder"), or empty when nothing is locked.</param>
/// <param name="Tag">The MCP note tag, or empty when none is valid.</param>
public sealed record McpAccessInfo(
    string Workspace,
    bool Enabled,
    string FocusText,
    bool AllowCreate,
    bool AllowEdit,
    string Tag,
    bool ClipboardEnabled)
{
    public static McpAccessInfo From(AppSettings settings)
    {
        var workspace = WorkspaceCatalog.GetActive(settings);
        var tag = McpSettingsRules.NormalizeTag(settings.McpNoteTag);
        // Without a valid tag the server refuses to create and edit, whatever the switches say.
        var switches = McpSettingsRules.Enforce(workspace?.McpAllowCreate == true, workspace?.McpAllowEdit == true, tag);
        return new McpAccessInfo(
            workspace?.Name ?? string.Empty,
            settings.McpEnabled && workspace is { McpEnabled: true },
            FocusOf(workspace),
            switches.AllowCreate,
            switches.AllowEdit,
            tag ?? string.Empty,
            settings.ClipboardManagerEnabled);
    }

    private static string FocusOf(Workspace? workspace)
    {
        var project = workspace?.McpFocusedProject.Trim() ?? string.Empty;
        if (project.Length == 0)
            return string.Empty;

        var scope = workspace!.McpFocusedScope.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return string.Join(" › ", [project, .. scope]);
    }
}
