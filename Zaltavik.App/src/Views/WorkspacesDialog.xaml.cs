/*
 * Manages the workspace list kept in the app settings: adding a new or existing folder, editing,
 * removing, and switching the active workspace. Call LoadAsync before use, since until then
 * _settings is a default AppSettings. Each action changes the in-memory settings, then
 * TrySaveAsync merges only the workspace list and active workspace into freshly loaded settings.
 * The list is rebuilt only after a save succeeds. Marker files in each workspace folder store its
 * id and name. Switching saves and then restarts the app, while manager mode turns the switch
 * button into a plain OK that closes the dialog.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Storage;
using Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

public partial class WorkspacesDialog : FluentWindow
{
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// The working copy that every action edits; LoadAsync replaces it.
    /// </summary>
    private AppSettings _settings = new();

    public WorkspacesDialog(ISettingsService settingsService)
    {
        _settingsService = settingsService;
        InitializeComponent();
    }

    public async Task LoadAsync()
    {
        _settings = await _settingsService.LoadAsync();
        WorkspaceCatalog.Normalize(_settings);
        Refresh(WorkspaceCatalog.GetActive(_settings));
    }

    private Workspace? Selected => (WorkspaceList.SelectedItem as Row)?.Workspace;

    private void Refresh(Workspace? select)
    {
        var active = WorkspaceCatalog.GetActive(_settings);
        // The active row is found by reference, so active must come from this same _settings
        // instance; the global MCP flag is copied into each row at build time.
        WorkspaceList.ItemsSource = _settings.Workspaces
            .Select(workspace => new Row(workspace, ReferenceEquals(workspace, active), _settings.McpEnabled))
            .ToList();
        // Reselects the row that wraps the same Workspace object; a null or unlisted workspace
        // leaves nothing selected, which disables Edit and Remove.
        WorkspaceList.SelectedItem = ((System.Collections.Generic.IList<Row>)WorkspaceList.ItemsSource)
            .FirstOrDefault(row => ReferenceEquals(row.Workspace, select));
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var selected = WorkspaceList.SelectedItem as Row;
        EditButton.IsEnabled = selected != null;
        // Remove is blocked for the active workspace and when only one is left, so this dialog
        // cannot empty the list.
        RemoveButton.IsEnabled = selected != null && !selected.IsActive && _settings.Workspaces.Count > 1;
        // In manager mode the button is OK and stays enabled; otherwise it needs a selected row
        // that is not already active.
        SwitchButton.IsEnabled = !_allowSwitch || (selected != null && !selected.IsActive);
    }

    private void WorkspaceList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateButtons();

    private void WorkspaceList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click switches only in normal mode and does nothing in manager mode.
        if (_allowSwitch && SwitchButton.IsEnabled)
        {
            Switch_Click(sender, e);
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e) => AddAsync(WorkspaceEditMode.New);

    private void OpenExisting_Click(object sender, RoutedEventArgs e) => AddAsync(WorkspaceEditMode.OpenExisting);

    private async void AddAsync(WorkspaceEditMode mode)
    {
        var result = WorkspaceEditDialog.Ask(this, _settings, editing: null, mode: mode);
        // Null means the edit dialog was cancelled.
        if (result == null)
        {
            return;
        }

        var workspace = new Workspace(result.Name, result.Path);
        if (mode == WorkspaceEditMode.New)
        {
            try
            {
                // The folder structure is created first; if that fails, the error is shown and
                // nothing is added to the settings.
                await new RootFolderService().EnsureStructureAsync(result.Path);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                ErrorText.Text = Loc.F("workspaces.createFailed", result.Path, ex.Message);
                return;
            }

            await WorkspaceMarker.WriteAsync(result.Path, workspace.Id, workspace.Name, adopt: true);
        }
        else
        {
            var marker = await WorkspaceMarker.ReadAsync(result.Path);
            // An existing folder's marker id is reused only when it is non-empty and no listed
            // workspace already has it, so two entries never share one id; otherwise the new
            // workspace keeps its own id.
            if (marker?.Id is { Length: > 0 } && !_settings.Workspaces.Any(w => w.Id == marker.Id))
            {
                workspace.Id = marker.Id;
            }

            // adopt is true whenever the marker's id differs from the one being written, for
            // example when there is no marker or its id was already taken.
            await WorkspaceMarker.WriteAsync(result.Path, workspace.Id, workspace.Name, adopt: marker?.Id != workspace.Id);
        }

        Apply(workspace, result);
        _settings.Workspaces.Add(workspace);
        // On a failed save ErrorText shows the message and the list is not rebuilt.
        if (await TrySaveAsync())
        {
            Refresh(workspace);
        }
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } workspace || WorkspaceEditDialog.Ask(this, _settings, workspace) is not { } result)
        {
            return;
        }

        // Name and path change through the catalog, and the MCP flags change through Apply.
        WorkspaceCatalog.Update(_settings, workspace, result.Name, result.Path);
        Apply(workspace, result);
        if (!await TrySaveAsync())
        {
            return;
        }

        // Markers are written only once the settings save has succeeded.
        await WorkspaceMarker.WriteAsync(workspace.Path, workspace.Id, workspace.Name, adopt: false, setLocation: false);
        await RenameInMarkerAsync(workspace);
        Refresh(workspace);
    }

    /// <summary>
    /// Rewrites the marker with adopt only when it carries this workspace's id but a stale name.
    /// </summary>
    private static async Task RenameInMarkerAsync(Workspace workspace)
    {
        var data = await WorkspaceMarker.ReadAsync(workspace.Path);
        if (data is { } marker && marker.Id == workspace.Id && marker.Name != workspace.Name)
        {
            await WorkspaceMarker.WriteAsync(workspace.Path, workspace.Id, workspace.Name, adopt: true, setLocation: false);
        }
    }

    private static void Apply(Workspace workspace, WorkspaceEditResult result)
    {
        workspace.McpEnabled = result.McpEnabled;
        workspace.McpAllowCreate = result.McpAllowCreate;
        workspace.McpAllowEdit = result.McpAllowEdit;
        workspace.McpTagNewNotes = result.McpTagNewNotes;
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } workspace)
        {
            return;
        }

        var box = new Wpf.Ui.Controls.MessageBox
        {
            Title = Loc.T("workspaces.remove"),
            Content = Loc.F("workspaces.removeConfirm", workspace.Name),
            PrimaryButtonText = Loc.T("workspaces.remove"),
            CloseButtonText = Loc.T("common.cancel"),
            Owner = this
        };
        // A cancel, or Remove returning false, ends without saving.
        if (await box.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary || !WorkspaceCatalog.Remove(_settings, workspace))
        {
            return;
        }

        if (await TrySaveAsync())
        {
            // After removal the selection moves to the active workspace.
            Refresh(WorkspaceCatalog.GetActive(_settings));
        }
    }

    /// <summary>
    /// ShowAsManager clears this flag, which changes the behaviour of Switch, double-click and
    /// button enabling.
    /// </summary>
    private bool _allowSwitch = true;

    // Opened with a Settings window still raised over it: pick, don't switch.
    public void ShowAsManager()
    {
        _allowSwitch = false;
        SwitchButton.Content = Loc.T("common.ok");
        UpdateButtons();
    }

    private async void Switch_Click(object sender, RoutedEventArgs e)
    {
        if (!_allowSwitch)
        {
            Close();
            return;
        }

        if (Selected is not { } workspace)
        {
            return;
        }

        // Checked before activating, so the saved active workspace never points at a folder that
        // is missing at this moment.
        if (!System.IO.Directory.Exists(workspace.Path))
        {
            ErrorText.Text = Loc.F("workspaces.folderMissing", workspace.Path);
            return;
        }

        WorkspaceCatalog.Activate(_settings, workspace.Name);
        if (!await TrySaveAsync())
        {
            return;
        }

        // Reached only after the new active workspace has been saved.
        await ((App)Application.Current).RestartAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async Task<bool> TrySaveAsync()
    {
        // Clears any earlier error before each attempt.
        ErrorText.Text = string.Empty;
        try
        {
            // Merge into a fresh copy so other windows' settings are not clobbered.
            var latest = await _settingsService.LoadAsync();
            // Only these two values come from the working copy; every other setting keeps the
            // value just read from storage.
            latest.Workspaces = _settings.Workspaces;
            latest.ActiveWorkspace = _settings.ActiveWorkspace;
            await _settingsService.SaveAsync(latest);
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            ErrorText.Text = Loc.F("settings.saveFailed", ex.Message);
            return false;
        }
    }

    private sealed record Row(Workspace Workspace, bool IsActive, bool McpGloballyEnabled)
    {
        /// <summary>
        /// Shows MCP only when both the global flag, captured when the rows were built, and the
        /// workspace's own flag are on.
        /// </summary>
        public string McpLabel => McpGloballyEnabled && Workspace.McpEnabled ? "MCP" : string.Empty;

        public string Name => Workspace.Name;
        public string Path => Workspace.Path;
        public string ActiveLabel => IsActive ? Loc.T("workspaces.active") : string.Empty;
    }
}
