/*
 * Settles the root folder at startup. It loads settings and, when no folder is set, tries to
 * create a default folder under Documents. If the folder is still unset or no longer exists, it
 * falls back to a folder picker. After that it ensures the folder structure, writes a workspace
 * marker for the active workspace, saves the settings and updates the shared paths object, in that
 * order. A cancelled picker returns null before anything is saved.
 */
using System.IO;
using System.Windows;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Storage;
using Microsoft.Win32;

namespace Zaltavik.App.Startup;

/// <summary>
/// First-run root-folder flow. When unset, suggests `Documents\Zaltavik` and creates it
/// silently if permitted; otherwise asks the user to choose. Returns null if the user cancels.
/// </summary>
public sealed class RootFolderSetup
{
    private readonly ISettingsService _settingsService;
    private readonly IRootFolderService _rootFolderService;
    private readonly RootFolderPaths _paths;

    /// <summary>The name of the default root folder.</summary>
    public const string DefaultFolderName = "Zaltavik";

    /// <summary> Creates a new instance.</summary>
    public RootFolderSetup(
        ISettingsService settingsService,
        IRootFolderService rootFolderService,
        RootFolderPaths paths)
    {
        _settingsService = settingsService;
        _rootFolderService = rootFolderService;
        _paths = paths;
    }

    /// <summary>Runs the setup and returns the saved settings, or null when cancelled.</summary>
    public async Task<AppSettings?> RunAsync()
    {
        var settings = await _settingsService.LoadAsync();
        WorkspaceCatalog.Normalize(settings); // pre-6.1 upgrade: the folder becomes the first workspace

        if (settings.RootFolder is null)
        {
            var defaultFolder = DefaultFolder();
            // Only IO and access failures count as a failed attempt, and then no workspace is
            // added, so the picker below takes over; other exceptions propagate.
            if (await TryCreateAsync(defaultFolder))
            {
                settings.Workspaces.Add(new Workspace("Default", defaultFolder));
                WorkspaceCatalog.Activate(settings, "Default");
            }
        }

        // Also reached on later runs when the saved folder has been deleted or moved, not just on
        // first run.
        if (settings.RootFolder is null || !_rootFolderService.Exists(settings.RootFolder))
        {
            MessageBox.Show(
                settings.RootFolder is null ? Loc.T("setup.defaultFailed") : Loc.F("setup.rootMissing", settings.RootFolder),
                DefaultFolderName,
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            var dialog = new OpenFolderDialog { Title = Loc.T("setup.chooseRoot") };
            if (dialog.ShowDialog() != true)
                return null;
            // With no active workspace a new Default one is created; otherwise the active
            // workspace keeps its name and only its folder is changed.
            var target = WorkspaceCatalog.GetActive(settings);
            if (target is null)
            {
                settings.Workspaces.Add(new Workspace("Default", dialog.FolderName));
                WorkspaceCatalog.Activate(settings, "Default");
            }
            else
            {
                WorkspaceCatalog.Update(settings, target, target.Name, dialog.FolderName); // re-point the active one
            }
        }

        // Unlike TryCreateAsync this call is not guarded, so a failure on a user-chosen folder
        // propagates and the marker, save and path update below do not run.
        await _rootFolderService.EnsureStructureAsync(settings.RootFolder);
        var folder = WorkspaceCatalog.GetActive(settings);
        if (folder is not null)
            await WorkspaceMarker.WriteAsync(settings.RootFolder!, folder.Id, folder.Name, adopt: false);
        await _settingsService.SaveAsync(settings);
        _paths.Set(settings.RootFolder);
        return settings;
    }

    private static string DefaultFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), DefaultFolderName);

    private async Task<bool> TryCreateAsync(string folder)
    {
        try
        {
            await _rootFolderService.EnsureStructureAsync(folder);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
