/*
 * Owns the tray icon and its context menu, plus the single open instance of the settings window,
 * the workspaces dialog and the about dialog. The constructor wires up main-window requests and
 * vault state changes. Show then builds the menu and creates the icon, and the tooltip and balloon
 * notifications take effect only after that call. Each opener reuses a window it still holds and
 * clears the reference when that window closes, so a repeat request just activates it. Exit
 * flushes pending edits in the main window before shutting the application down.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Extensions.DependencyInjection;
using Zaltavik.App.Interop;
using Zaltavik.App.ViewModels;
using Zaltavik.App.Views;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Vault;
using Wpf.Ui.Controls;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;

namespace Zaltavik.App.Tray;

/// <summary>Builds and owns the tray icon and its context menu.</summary>
public sealed class TrayIconController : INotifier, IDisposable
{
    private readonly MainWindow _mainWindow;
    private readonly ClipboardMonitor _clipboardMonitor;
    private readonly IVaultService _vault;
    private readonly IServiceProvider _services;
    /// <summary>
    /// This field and the two dialog fields below hold the currently open window of each kind, and
    /// each is reset to null by that window's Closed handler.
    /// </summary>
    private SettingsWindow? _settingsWindow;
    private readonly MenuItem _lockVaultItem;
    private TaskbarIcon? _icon;
    private WorkspacesDialog? _workspacesDialog;
    private AboutDialog? _aboutDialog;

    public TrayIconController(
        MainWindow mainWindow,
        ClipboardMonitor clipboardMonitor,
        IVaultService vault,
        IServiceProvider services)
    {
        _mainWindow = mainWindow;
        // Requests from the main window use the same openers as the tray menu, so they share the
        // single-instance check.
        _mainWindow.SettingsRequested += async (_, _) => await OpenSettingsAsync();
        _mainWindow.WorkspacesRequested += async (_, _) => await OpenWorkspacesAsync();
        _mainWindow.TrackingPausedChanged += (_, paused) => SetTrackingPaused(paused);
        _clipboardMonitor = clipboardMonitor;
        _vault = vault;
        _services = services;
        // Built in the constructor rather than in Show, so the vault handler below can toggle it
        // at any time; it is visible only while the vault is unlocked.
        _lockVaultItem = new MenuItem
        {
            Header = Loc.T("hotkey.lockVault"),
            Icon = Icon(SymbolRegular.LockClosed24),
            Visibility = vault.IsUnlocked ? Visibility.Visible : Visibility.Collapsed
        };
        _lockVaultItem.Click += (_, _) => _vault.Lock();
        // BeginInvoke moves the update onto the UI thread whichever thread raises StateChanged; if
        // Current is null, nothing is queued.
        vault.StateChanged += (_, _) => Application.Current?.Dispatcher.BeginInvoke(() =>
            _lockVaultItem.Visibility = _vault.IsUnlocked ? Visibility.Visible : Visibility.Collapsed);
    }

    /// <summary>Reads the monitor's pause state — the shortcut can toggle it behind us.</summary>
    public bool IsTrackingPaused => _clipboardMonitor.IsPaused;

    /// <summary>Also reached from the shortcut, so the tooltip is never stale.</summary>
    public void SetTrackingPaused(bool paused)
    {
        // Updates the monitor, the main window indicator and the tooltip together; until Show
        // creates the icon, only the first two change.
        _clipboardMonitor.IsPaused = paused;
        _mainWindow.ShowTrackingPaused(paused);
        if (_icon is not null)
            _icon.ToolTipText = paused ? Loc.T("tray.tooltipPaused") : "Zaltavik";
    }

    private static SymbolIcon Icon(SymbolRegular symbol) => new() { Symbol = symbol };

    public void Show()
    {
        var open = new MenuItem { Header = Loc.T("tray.open"), FontWeight = FontWeights.SemiBold, Icon = Icon(SymbolRegular.Window20) };
        open.Click += (_, _) => OpenMainWindow();

        var settings = new MenuItem { Header = Loc.T("tray.settings"), Icon = Icon(SymbolRegular.Settings20) };
        settings.Click += async (_, _) => await OpenSettingsAsync();

        var workspaces = new MenuItem { Header = Loc.T("tray.workspaces"), Icon = Icon(SymbolRegular.Folder24) };
        workspaces.Click += async (_, _) => await OpenWorkspacesAsync();

        var about = new MenuItem { Header = Loc.T("tray.about"), Icon = Icon(SymbolRegular.Info28) };
        about.Click += (_, _) => OpenAbout();

        var exit = new MenuItem { Header = Loc.T("tray.exit"), Icon = Icon(SymbolRegular.PowerOff20) };
        // The flush is awaited before Shutdown, so it finishes before the application closes.
        exit.Click += async (_, _) =>
        {
            await _mainWindow.FlushEditsAsync();
            Application.Current.Shutdown();
        };

        var menu = new ContextMenu();
        menu.Items.Add(open);
        menu.Items.Add(_lockVaultItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(settings);
        menu.Items.Add(workspaces);
        menu.Items.Add(about);
        menu.Items.Add(new Separator());
        menu.Items.Add(exit);

        // The menu opens on right-click; here
        // double-click opens the main window.
        _icon = new TaskbarIcon
        {
            Icon = LoadIcon(),
            ToolTipText = "Zaltavik",
            ContextMenu = menu,
            MenuActivation = PopupActivationMode.RightClick,
            DoubleClickCommand = new OpenCommand(OpenMainWindow)
        };
    }

    public Task NewNoteAsync() => _mainWindow.StartNewNoteAsync();

    public void OpenMainWindow() => _mainWindow.OpenMainWindow();

    public async Task OpenSettingsAsync()
    {
        // An already open window is brought forward instead of a second one being created.
        if (_settingsWindow is not null)
        {
            _settingsWindow.Activate();
            return;
        }
        var window = _services.GetRequiredService<SettingsWindow>();
        // The reference is set before the awaited load, so a repeat request during loading
        // activates this window rather than resolving another.
        _settingsWindow = window;
        window.Closed += (_, _) => _settingsWindow = null;
        await window.LoadAsync();
        window.Show();
        window.Activate();
    }

    /// <summary>Multi-company folders: rename / re-point / switch.</summary>
    public async Task OpenWorkspacesAsync()
    {
        if (_workspacesDialog is not null)
        {
            _workspacesDialog.Activate();
            return;
        }
        var dialog = _services.GetRequiredService<WorkspacesDialog>();
        _workspacesDialog = dialog;
        dialog.Closed += (_, _) =>
        {
            _workspacesDialog = null;
            ((App)Application.Current).ReopenPopupTab = null;
        };
        await dialog.LoadAsync();
        // The owner is picked after loading and before ShowDialog, which blocks until the dialog
        // closes.
        SetVisibleOwner(dialog);
        dialog.ShowDialog();
    }

    /// <summary>Owned by whichever window the user is working in, so the dialog opens on their monitor.</summary>
    private static void SetVisibleOwner(Window dialog)
    {
        // Sorting by IsActive in descending order puts the active visible window first; otherwise
        // the first visible one found is used.
        var owner = Application.Current.Windows.OfType<Window>()
            .Where(w => w != dialog && w.IsVisible)
            .OrderByDescending(w => w.IsActive)
            .FirstOrDefault();
        // With no visible window, the dialog keeps its default placement.
        if (owner is null)
            return;
        dialog.Owner = owner;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    private void OpenAbout()
    {
        if (_aboutDialog is not null)
        {
            _aboutDialog.Activate();
            return;
        }

        // Unlike the other openers, this one has no load step before showing.
        var dialog = _services.GetRequiredService<AboutDialog>();
        _aboutDialog = dialog;
        dialog.Closed += (_, _) => _aboutDialog = null;
        SetVisibleOwner(dialog);
        dialog.ShowDialog();
    }

    private static Icon LoadIcon()
    {
        var resource = Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/zaltavik.ico"));
        // Falls back to the generic system application icon when GetResourceStream returns null.
        return resource is null ? SystemIcons.Application : new Icon(resource.Stream);
    }

    /// <summary>
    /// Does nothing until Show has created the icon.
    /// </summary>
    public void Notify(string message) => _icon?.ShowBalloonTip("Zaltavik", message, BalloonIcon.Info);

    public void Dispose()
    {
        _icon?.Dispose();
    }

    private sealed class OpenCommand(Action action) : System.Windows.Input.ICommand
    {
        /// <summary>
        /// CanExecute is always true, so nothing needs to hear about changes and the accessors are
        /// empty.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => action();
    }
}
