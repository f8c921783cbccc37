using ModelContextProtocol;
using Zaltavik.Core.Models;
using Zaltavik.Core.Settings;

namespace Zaltavik.Mcp;

/// <summary>
/// Everything the MCP server says and does for one request: the settings, the targeted workspace
/// (what first the sidebar then the global setting pick, and the setting does nothing else), and
/// why the requests so far have been refused, if the server is of no use.
/// </summary>
/// <remarks>
/// Services are null exactly when the request is refused. Opening one re-reads the settings file:
/// the server is a second process, and the settings it decides for a request day are the user's
/// current ones, not a snapshot of startup. Services from another workspace are left behind.
/// </remarks>
public sealed class McpSession(
    AppSettings settings, Workspace workspace, string workspaceName, string workspaceId, bool workspaceAllowed,
    NoteServices? services, string? refusal, ProjectFocusState? focus = null,
    NoteServices? projectServices = null, IReadOnlyList<string>? projects = null)
{
    /// <summary>
    /// The settings as read for this request, not from startup.
    /// </summary>
    public AppSettings Settings { get; } = settings;

    /// The workspace the Zaltavik instance has in focus, an empty one when it has none (spec S13).
    /// Carries the locked focus the MCP server must not move.
    public Workspace Workspace { get; } = workspace;

    /// The name reported by get_workspace, so an AI borrowing the server knows what it writes to.
    public string WorkspaceName { get; } = workspaceName;

    /// The id of the workspace in the catalog: "none" without one, "root-override" for a path
    /// given on the command line.
    public string WorkspaceId { get; } = workspaceId;

    /// Whether the targeted workspace allows this server (spec S14). An absolute path the setting
    /// handles is always allowed.
    public bool WorkspaceAllowed { get; } = workspaceAllowed;

    /// Null when the request may go through. Each tool must check this before doing anything.
    public string? Refusal { get; } = refusal;

    /// Where the focus stands: which project the server may use, and why none is set when there is
    /// none (spec S16).
    public ProjectFocusState Focus { get; } = focus ?? ProjectFocusState.None;

    /// The workspace's projects, however many the focus allows. Empty when refused.
    public IReadOnlyList<string> Projects { get; } = projects ?? [];

    /// All of this workspace, without a project. Refused requests have none, so take it through
    /// Require().
    private NoteServices? Services { get; } = services;

    /// The same services narrowed to the project in focus; null when no project is in focus.
    private NoteServices? ProjectServices { get; } = projectServices;

    /// The service views for this workspace, or the refusal reason to report to the AI client.
    /// This is what every tool call goes through before it touches the workspace.
    public NoteServices Require()
    {
        // Also refuses a session with no refusal text but no services, with a generic message.
        if (Refusal is not null || Services is null)
            throw new McpException(Refusal ?? "Zaltavik MCP server is not available.");
        return Services;
    }

    /// Snippets or the focused project: the views to use, or the refusal reason (Require) when a
    /// project is asked for but none is in focus. Both tool parts go through here (spec cuerpo 10.6);
    /// the referenced document checks belong to the views themselves.
    public NoteServices RequireArea(string? area)
    {
        var services = Require();
        // Passes evenWithoutFocus false: with nothing in focus a missing area means snippets here.
        RequireAreaGiven(area, evenWithoutFocus: false);
        // Any area but snippets, blank included, goes to the project, which still needs one in
        // focus.
        return ParseArea(area) == "snippets" ? services : RequireProject();
    }

    /// When a tool that also reaches projects is called with no area, say where it works, instead
    /// of guessing (spec 10.6, S15). Refused only with a project in focus, or, with
    /// evenWithoutFocus = true, also without one (McpAreaRule).
    public void RequireAreaGiven(string? area, bool evenWithoutFocus = false)
    {
        // A non-blank area passes without checking its value; ParseArea rejects bad values
        // afterwards.
        if (!string.IsNullOrWhiteSpace(area) || (!evenWithoutFocus && Focus.Project is null))
            return;
        const string choices = "area=snippets (code, queries and scripts for reuse) or area=projects (analyses, plans, decisions and other working documents of a project); search_items also accepts area=all.";
        throw new McpException(Focus.Project is { } focused
            ? $"The project '{focused}' is in focus, so say where this belongs: {choices}"
            : $"Say where this belongs: {choices} If it is a working document and you do not know which project it belongs to, ask the user which project (get_workspace lists them), then call focus_project.");
    }

    /// The services narrowed to the focused project, no refusal: for getting the server's
    /// attention, not to take part in any tool call (the response notice of spec S16).
    public NoteServices? TryGetProject()
        => Refusal is null ? ProjectServices : null;

    /// The services narrowed to the focused project, after Require(). Having no project is not
    /// a workspace refusal, so it has its own message for the AI client.
    public NoteServices RequireProject()
    {
        // Called first so a workspace refusal wins over the missing-project message.
        Require();
        return ProjectServices ?? throw new McpException(NoProjectMessage());
    }

    /// snippets, projects: the value the client speaks (spec cuerpo 10.6), "" means snippets.
    public static string ParseArea(string? area) => area?.Trim().ToLowerInvariant() switch
    {
        null or "" or "snippets" or "snippet" => "snippets",
        "projects" or "project" => "projects",
        _ => throw new McpException("area must be snippets or projects.")
    };

    /// The tag notes created through this server carry (spec S7), or null when the setting has
    /// none. Empty for a settings file written by an older version: no mark, never the old
    /// hardcoded "mcp".
    public string? WriteTag => McpSettingsRules.NormalizeTag(Settings.McpNoteTag);

    /// What to tell the AI client when no project is in focus.
    private string NoProjectMessage()
    {
        // A notice about a lost or invalid focus explains the missing project better than the
        // generic text.
        if (Focus.Notice is { } notice)
            return notice;
        if (Projects.Count is 0)
            return "There are no projects. Ask the user whether to create one, then use focus_project with create=true (if the user allowed creating).";
        return $"No project is in focus. Ask the user which project the document belongs to (projects: {string.Join(", ", Projects)}), then call focus_project.";
    }
}
