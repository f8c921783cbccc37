using Microsoft.Win32;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Storage;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Zaltavik.App.Views;

/// <summary>What the dialog hands back to its caller.</summary>
public sealed record WorkspaceEditResult(string Name, string Path, bool McpEnabled, bool McpAllowCreate,
    bool McpAllowEdit, bool McpTagNewNotes);

/// <summary>Adds, edits or opens a workspace. Validation and the folder check run in the OK handler,
/// on the values read there.</summary>
public partial class WorkspaceEditDialog
{
    private readonly AppSettings _settings;
    private readonly Workspace? _editing;
    private readonly WorkspaceEditMode _mode;

    private WorkspaceEditDialog(AppSettings settings, Workspace? editing, WorkspaceEditMode mode)
    {
        _settings = settings;
        _editing = editing;
        _mode = mode;
        InitializeComponent();

        Title = Loc.T(mode switch
        {
            WorkspaceEditMode.New => "workspaces.add",
            WorkspaceEditMode.OpenExisting => "workspaces.openExisting.title",
            _ => "workspaces.edit"
        });
        NameBox.Text = editing?.Name ?? string.Empty;
        PathBox.Text = editing?.Path ?? string.Empty;

        if (mode == WorkspaceEditMode.New)
        {
            PathLabel.Text = Loc.T("workspaces.location");
            // In New mode the Path field holds the parent location, never a stored workspace path.
            PathBox.Text = DefaultLocation();
            // The preview only applies when a new folder is created.
            PreviewText.Visibility = Visibility.Visible;
            NameBox.TextChanged += (_, _) => UpdatePreview();
            PathBox.TextChanged += (_, _) => UpdatePreview();
            UpdatePreview();
        }

        // A new workspace starts readable, creatable and editable, with tagging off.
        McpEnabledBox.IsChecked = editing?.McpEnabled ?? true;
        McpCreateBox.IsChecked = editing?.McpAllowCreate ?? true;
        McpEditBox.IsChecked = editing?.McpAllowEdit ?? true;
        McpTagNewBox.IsChecked = editing?.McpTagNewNotes ?? false;
        // Switching the connection off globally locks this switch but keeps the stored value, so
        // the workspace choice survives until it is turned back on.
        if (!settings.McpEnabled)
        {
            McpEnabledBox.IsEnabled = false;
            McpGlobalOffText.Visibility = Visibility.Visible;
        }

        McpEnabledBox.Checked += (_, _) => UpdateDependents();
        McpEnabledBox.Unchecked += (_, _) => UpdateDependents();
        McpEditBox.Checked += (_, _) => UpdateDependents();
        McpEditBox.Unchecked += (_, _) => UpdateDependents();
        UpdateDependents();
        Loaded += (_, _) =>
        {
            if (mode == WorkspaceEditMode.OpenExisting)
            {
                // Opening an existing workspace starts with the folder picker, run after load so
                // the dialog can own it. Focus moves to Name once the picker closes.
                Browse_Click(this, new RoutedEventArgs());
            }
            NameBox.Focus();
        };
    }

    private WorkspaceEditResult? Result { get; set; }

    /// <summary>The parent folder of the active workspace, else Documents, whichever is not inside a
    /// workspace.</summary>
    private string DefaultLocation()
    {
        var candidates = new List<string>();
        var parent = WorkspaceCatalog.GetActive(_settings)?.Path;
        if (parent is { Length: > 0 })
        {
            // Trailing separators are trimmed so the parent is returned, not the folder itself:
            // "C:\Notes\Work\" gives "C:\Notes". A root gives null, which becomes an empty
            // candidate and is skipped below.
            candidates.Add(Path.GetDirectoryName(parent.TrimEnd('\\', '/')) ?? string.Empty);
        }
        candidates.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

        foreach (var candidate in candidates)
        {
            try
            {
                if (candidate.Length > 0 && !WorkspaceLocation.IsInsideWorkspace(_settings, candidate))
                    return candidate;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // This one candidate is unreadable; the next may not be.
            }
        }
        // An empty location leaves the preview blank until the user picks a folder.
        return string.Empty;
    }

    /// <summary>The folder the workspace points at: Location combined with Name for a new one,
    /// otherwise the Path field.</summary>
    private string TargetPath() => _mode switch
    {
        WorkspaceEditMode.New => WorkspaceLocation.CombineForNew(PathBox.Text, NameBox.Text),
        _ => PathBox.Text.Trim()
    };

    /// <summary>Shows the folder that will be created.</summary>
    private void UpdatePreview()
    {
        var target = TargetPath();
        PreviewText.Text = target.Length == 0
            ? string.Empty
            : Loc.F("workspaces.willCreate", target);
    }

    /// <summary>Shows the dialog; returns the entered values, or <c>null</c> when cancelled.</summary>
    public static WorkspaceEditResult? Ask(Window owner, AppSettings settings, Workspace? editing,
        WorkspaceEditMode? mode = null)
    {
        // With no mode given, a missing workspace means New and an existing one means Edit.
        var dialog = new WorkspaceEditDialog(settings, editing, mode ?? (editing is null ? WorkspaceEditMode.New : WorkspaceEditMode.Edit))
        {
            Owner = owner
        };
        // Result is set only by the OK handler just before DialogResult, so closing the window
        // returns null.
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    /// <summary>
    /// This is async void because it is an event handler. Name is overwritten after the await, so
    /// anything typed meanwhile is lost.
    /// </summary>
    private async void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = Loc.T(_mode == WorkspaceEditMode.New ? "workspaces.chooseLocation" : "setup.chooseRoot"),
            InitialDirectory = Directory.Exists(PathBox.Text) ? PathBox.Text : string.Empty
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        PathBox.Text = dialog.FolderName;
        if (_mode == WorkspaceEditMode.OpenExisting)
        {
            // Suggest a name from the folder's marker, if it has one.
            var marker = await WorkspaceMarker.ReadAsync(dialog.FolderName);
            // The marker name is only a hint, passed to SuggestName along with the settings and
            // folder. If there is no marker, null is passed.
            NameBox.Text = WorkspaceLocation.SuggestName(_settings, dialog.FolderName, marker?.Name);
        }
        else if (NameBox.Text.Trim().Length == 0 && _mode != WorkspaceEditMode.New)
        {
            // An empty name defaults to the folder's name.
            NameBox.Text = Path.GetFileName(dialog.FolderName.TrimEnd('\\', '/'));
        }
    }

    /// <summary>Create and edit follow the enabled switch; tagging new notes needs edit.</summary>
    private void UpdateDependents()
    {
        var enabled = _settings.McpEnabled && McpEnabledBox.IsChecked == true;
        McpEditBox.IsEnabled = enabled;
        McpCreateBox.IsEnabled = enabled;
        // Tagging new notes stays available only while editing is both enabled and switched on, so
        // turning edit off also disables the tag switch.
        McpTagNewBox.IsEnabled = McpEditBox.IsEnabled && McpEditBox.IsChecked == true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // New: the path is Location + Name. Everywhere else it is the Path field itself.
        var path = TargetPath();
        // When Name is filled but the combined path is empty, the fault lies in Location. The
        // message says whether it is blank or not absolute, rather than the generic text Validate
        // would give.
        if (_mode == WorkspaceEditMode.New && path.Length == 0 && name.Length > 0)
        {
            // Name the field that is actually wrong.
            ErrorText.Text = Loc.T(PathBox.Text.Trim().Length == 0
                ? "workspaces.error.PathEmpty" : "workspaces.error.PathNotAbsolute");
            return;
        }

        var problem = WorkspaceCatalog.Validate(_settings, name, path, _editing);
        if (problem != WorkspaceError.None)
        {
            ErrorText.Text = Loc.T("workspaces.error." + problem);
            return;
        }

        // WorkspaceCatalog.Validate cannot say this: the catalog does not know what is on the disk.
        if (FolderProblem(path) is { } folder)
        {
            ErrorText.Text = Loc.T(folder);
            return;
        }

        // Allowing notes to be created or edited needs a note tag in the settings.
        var mcpEnabled = McpEnabledBox.IsChecked == true;
        var create = McpCreateBox.IsChecked == true;
        var edit = McpEditBox.IsChecked == true;
        // The tag rule applies only while the connection is on globally. It looks at create and
        // edit even if this workspace's switch is off, because those values are still saved.
        var needsTagNow = _settings.McpEnabled && (create || edit) &&
            McpSettingsRules.NormalizeTag(_settings.McpNoteTag) is null;
        if (needsTagNow)
        {
            ErrorText.Text = Loc.T("mcp.tagRequiredInSettings");
            return;
        }

        Result = new WorkspaceEditResult(name, path, mcpEnabled, create,
            edit, McpTagNewBox.IsChecked == true && McpTagNewBox.IsEnabled);
        DialogResult = true;
    }

    /// <summary>What is wrong with the folder the workspace would point at, if anything, as a
    /// localization key.</summary>
    private string? FolderProblem(string path)
    {
        FolderState state;
        try
        {
            state = WorkspaceLocation.Inspect(path);
            // This tests the Location field itself, not the combined target, so a new folder
            // cannot be placed inside an existing workspace.
            if (_mode == WorkspaceEditMode.New && WorkspaceLocation.IsInsideWorkspace(_settings, PathBox.Text))
                return "workspaces.error.LocationIsWorkspace";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "workspaces.error.FolderUnreadable";
        }

        // Edit mode has no folder rule and always returns null here. New refuses a folder that is
        // a workspace or not empty. OpenExisting accepts only a workspace.
        return _mode switch
        {
            WorkspaceEditMode.New when state == FolderState.Workspace => "workspaces.error.FolderIsWorkspace",
            WorkspaceEditMode.New when state == FolderState.NotEmpty => "workspaces.error.FolderNotEmpty",
            WorkspaceEditMode.OpenExisting when state != FolderState.Workspace => "workspaces.error.NotWorkspace",
            _ => null
        };
    }
}
