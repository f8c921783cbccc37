using System.Text.Json.Serialization;

namespace Zaltavik.Core.Settings;

public sealed class AppSettings
{
    public const string PopupClipboardAction = "PopupClipboard";
    public const string PopupNotesAction = "PopupNotes";
    public const string OpenMainWindowAction = "OpenMainWindow";
    public const string TogglePauseTrackingAction = "TogglePauseTracking";
    public const string LockVaultAction = "LockVault";
    public const string PopupVaultAction = "PopupVault";
    public const string NewNoteFromSelectionAction = "NewNoteFromSelection";

    /// <summary>
    /// Derived from the workspace list and not serialized, so it can't drift from ActiveWorkspace.
    /// </summary>
    [JsonIgnore]
    public string? RootFolder => WorkspaceCatalog.GetActive(this)?.Path;
    public string? ActiveWorkspace { get; set; }
    /// <summary>
    /// Holds only the clipboard popup default; other actions have no hotkey until the user sets
    /// one. A saved Hotkeys object replaces this dictionary whole.
    /// </summary>
    public Dictionary<string, string> Hotkeys { get; set; } = new()
    {
        [PopupClipboardAction] = "Ctrl+Shift+Space"
    };

    public bool CaptureOnlySelectedApps { get; set; }
    public bool ClipboardManagerEnabled { get; set; } = true;
    public bool PopupToolkitFilter { get; set; } = true;
    public bool ToolkitSecrets { get; set; } = true;
    public bool ToolkitCodeBlocks { get; set; } = true;
    public bool ToolkitPinned { get; set; } = true;
    public List<string> ToolkitTags { get; set; } = [];
    public int MaxHistoryItems { get; set; } = 200;
    public int RecycleBinDays { get; set; } = 30;
    public List<string> CapturedClipboardApps { get; set; } = [];
    public AppTheme Theme { get; set; }
    public string Language { get; set; } = "en";
    public int VaultAutoLockMinutes { get; set; } = 5;
    public int ClipboardClearSeconds { get; set; } = 30;
    public double NotesTreeWidth { get; set; } = 240;
    public double NotesListWidth { get; set; } = 300;
    public double SidePanelWidth { get; set; } = 300;

    /// <summary>Which Home tab the side panel showed last (its key, e.g. "Outbound").</summary>
    public string SidePanelTab { get; set; } = string.Empty;
    public bool DashboardPinned { get; set; } = true;
    public int ListViewMode { get; set; } = 1;
    public NoteOpenMode NoteOpenMode { get; set; }
    public bool AllowDragDrop { get; set; }
    public double PopupOpacity { get; set; } = 0.82;
    /// <summary>
    /// Zero by default for the popup sizes; what zero means is up to their readers.
    /// </summary>
    public double PopupWidth { get; set; }
    public double PopupHeight { get; set; }
    public double PopupPreviewHeight { get; set; }
    public double DockedWindowWidth { get; set; } = 400;

    /// <summary>
    /// Local MCP server only. When enabled, Tags toolkit saves get this tag automatically so
    /// the catalog's tag-based security applies to them the moment they leave the desktop app.
    /// </summary>
    public string McpNoteTag { get; set; } = "AI";

    public List<string> EnabledSmartFolderGroups { get; set; } = [];

    /// <summary>When off, the Smart Folders column is hidden on Home and in the note picker.</summary>
    public bool ShowSmartFolders { get; set; } = true;

    /// <summary>
    /// The folder panes on Home, top to bottom, as their <c>Pane.Id</c>s. Set from the
    /// Home settings page and by dragging panes there.
    /// </summary>
    public List<string> SmartFolderOrder { get; set; } = [];

    /// <summary>
    /// Written with a collection expression, so this is a new empty dictionary with the default
    /// comparer.
    /// </summary>
    public Dictionary<string, string> SmartFolderOptions { get; set; } = [];

    public bool McpEnabled { get; set; }
    public UserProfile Profile { get; set; } = new();
    public bool NetworkSharingEnabled { get; set; }
    public int NetworkSharingPort { get; set; } = 8765;
    public bool NetworkSharingUseIpAddress { get; set; }
    /// <summary>
    /// Default lifetime in minutes for new share links.
    /// </summary>
    public int NetworkSharingDefaultExpiryMinutes { get; set; } = 5;
    public bool NetworkSharingRevokeOnExit { get; set; }
    public List<Workspace> Workspaces { get; set; } = [];
    public MultiInstanceMode MultiInstanceMode { get; set; }
}
