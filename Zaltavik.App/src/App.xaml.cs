/*
 * Starts and stops the desktop app, and hands it over between processes. OnStartup takes a named
 * single-instance guard, optionally claims clipboard history passed by a restarting process,
 * builds the dependency container, and brings the services up in a fixed order: settings, theme
 * and language, history and clipboard monitor, tray, root folder, hotkeys, note index, watchers,
 * pins, and then any window or command asked for on the command line. A later launch that carries
 * a window, popup or command argument asks the running instance to take over; that instance
 * flushes its edits and exits. RestartAsync does the same handoff from inside, passing unpinned
 * history through a pipe, and OnExit disposes the container and the guard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using Microsoft.Extensions.DependencyInjection;
using Zaltavik.App.Interop;
using Zaltavik.App.Sharing;
using Zaltavik.App.Startup;
using Zaltavik.App.Tray;
using Zaltavik.App.ViewModels;
using Zaltavik.App.Views;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Clipboard.SmartFolders;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Logging;
using Zaltavik.Core.Maintenance;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Sharing;
using Zaltavik.Core.Storage;
using Zaltavik.Core.Vault;
using MarkdownHtmlRenderer = Zaltavik.Core.Markdown.MarkdownHtmlRenderer;

namespace Zaltavik.App;

/// <summary>Application entry point.</summary>
public partial class App : Application
{
    /// <summary>Path of the application log file.</summary>
    public static string LogFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zaltavik", "logs", "zaltavik.log");

    /// <summary>Path of the MCP request log.</summary>
    public static string McpRequestLogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zaltavik", "mcp-requests.log");

    /// <summary>
    /// The first three flags are the ones that let a second launch take over from the running
    /// instance; the history flag carries a pipe name from RestartAsync.
    /// </summary>
    private const string OpenMainWindowArgument = "--open-main-window";
    private const string OpenPopupArgument = "--open-popup=";
    private const string CommandArgument = "--command=";
    private const string HistoryPipeArgument = "--history-pipe=";

    /// <summary>
    /// Held for the life of the process and released either in OnExit or in RestartAsync before the
    /// new process starts.
    /// </summary>
    private SingleInstanceGuard? _instanceGuard;
    /// <summary>
    /// Stays null until startup gets past the instance checks, so handlers and RestartAsync test
    /// for null before resolving anything.
    /// </summary>
    private ServiceProvider? _services;

    /// <summary>Quick-access tab to reopen on the new instance after a restart.</summary>
    public PopupTab? ReopenPopupTab { get; set; }

    /// <inheritdoc />
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zaltavik", "settings.json");
        // This separate SettingsService over the same file is read only to choose the instance
        // name before the container exists; the container registers its own instance and loads the
        // file again further down.
        var startupSettings = new SettingsService(settingsPath);
        await startupSettings.LoadAsync();
        // Global mode shares one guard name across sessions, and any other mode uses the local
        // name, so the setting decides how widely a second launch is detected.
        var instanceName = startupSettings.Current.MultiInstanceMode == MultiInstanceMode.Global
            ? SingleInstanceGuard.GlobalInstanceName
            : SingleInstanceGuard.LocalInstanceName;
        _instanceGuard = new SingleInstanceGuard(instanceName);
        // Acquire returning false means another process already holds the guard under that name.
        var secondLaunch = !_instanceGuard.Acquire();
        // The history pipe is claimed before the second-launch check, so the handoff from a
        // restarting process is consumed even by an instance that then waits for takeover. The
        // entries are restored once the history exists.
        var historyPipe = e.Args.FirstOrDefault(a => a.StartsWith(HistoryPipeArgument, StringComparison.Ordinal))
            ?.Substring(HistoryPipeArgument.Length);
        var handedOff = historyPipe is null ? [] : HistoryHandoff.Claim(historyPipe);
        // A second launch carrying none of the three handoff arguments quietly exits and leaves
        // the running instance alone; RestartAsync's "--background" is not one of them and relies
        // on the guard having been disposed before the new process starts.
        if (secondLaunch && e.Args.All(a => !string.Equals(a, OpenMainWindowArgument, StringComparison.Ordinal))
            && e.Args.All(a => !a.StartsWith(CommandArgument, StringComparison.Ordinal))
            && e.Args.All(a => !a.StartsWith(OpenPopupArgument, StringComparison.Ordinal)))
        {
            Shutdown();
            return;
        }

        // Any remaining second launch blocks until the running instance gives up the guard; if
        // WaitForTakeover returns false, the guard is disposed, the user is told, and this process
        // exits.
        if (secondLaunch && !_instanceGuard.WaitForTakeover())
        {
            _instanceGuard.Dispose();
            MessageBox.Show(Loc.T("app.cannotTakeover"),
                Loc.T("app.alreadyRunning"), MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        _services = BuildServices();
        // A later launch with one of those arguments asks this instance to hand over: pending
        // edits are saved and the process exits, which frees the guard for the new one.
        _instanceGuard.TakeoverRequested += (_, _) => Dispatcher.BeginInvoke(async () =>
        {
            await _services!.GetRequiredService<MainWindow>().FlushEditsAsync();
            Shutdown();
        });

        // This is the container's own settings instance, the one the other services read, so it
        // must be loaded before anything uses Current.
        var settings = _services.GetRequiredService<ISettingsService>();
        await settings.LoadAsync();

        var logger = _services.GetRequiredService<IAppLogger>();
        // Error handling is attached right after the container is built and logging is available,
        // ahead of the rest of startup.
        _services.GetRequiredService<GlobalErrorHandling>().Attach(this);
        logger.Info("Zaltavik started.");

        // With explicit shutdown, closing the main window or the popup leaves the app running in
        // the tray; only the Shutdown calls end it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // The theme is applied before the language is initialised.
        _services.GetRequiredService<ThemeService>().Apply(settings.Current.Theme);
        Loc.Initialize(settings.Current.Language);

        var history = _services.GetRequiredService<IClipboardHistory>();
        // handedOff is empty unless a history pipe was named and claimed, so Restore receives
        // either the restarting process's entries or nothing.
        history.Restore(handedOff);
        var monitor = _services.GetRequiredService<ClipboardMonitor>();
        // The handler is attached before monitor.Start, so no capture can arrive without reaching
        // the history; each copy's text and source details become one ClipboardCapture.
        monitor.ClipboardCaptured += (_, copy) => history.Add(new ClipboardCapture(
            copy.Text, copy.SourceApp, copy.ExecutableName, copy.FileDescription));

        var enabled = settings.Current.ClipboardManagerEnabled;
        // The switch is set from the saved flag before the tray is shown, and the monitor below is
        // started only when that flag is true.
        _services.GetRequiredService<ClipboardManagerSwitch>().Set(enabled);
        var tray = _services.GetRequiredService<TrayIconController>();
        // The tray icon and its menu are the app's resident surface, shown on every start.
        tray.Show();

        if (enabled)
        {
            monitor.Start();
        }

        // The handler is attached before SettingsApplier registers the hotkeys, so a press right
        // after registration is not lost.
        _services.GetRequiredService<HotkeyManager>().Pressed += OnHotkeyPressed;
        // Without a root folder nothing can be read or written, so cancelling the first-run choice
        // ends the app; the next start asks again.
        if (await _services.GetRequiredService<RootFolderSetup>().RunAsync() is null)
        {
            Shutdown();
            return;
        }

        // The saved settings go into the running services (history size, secret clear time, vault
        // auto-lock, popup) once the root folder is set, and the hotkeys are registered. Hotkey
        // conflicts are shown in a modal box that blocks the rest of startup until the user
        // dismisses it.
        ReportHotkeyProblems(_services.GetRequiredService<SettingsApplier>().Apply(settings.Current));

        // The recycle bins live under the root folder, so they are purged once it is set.
        // Fire-and-forget: startup does not wait for purging, and IO failures inside it are
        // swallowed.
        _ = PurgeRecycleBinsAsync(settings.Current.RecycleBinDays);

        // The index is filled before either watcher starts, so file events apply to a loaded index
        // and not an empty one.
        await _services.GetRequiredService<NoteIndex>().ReloadAsync(CancellationToken.None);
        _services.GetRequiredService<NotesWatcher>().Start();
        // The keyed "projects" watcher is a separate instance from the default one; both are
        // started here and neither is stopped in this class.
        _services.GetRequiredKeyedService<NotesWatcher>("projects").Start();
        // Pinned entries are restored into the history from their store files.
        await _services.GetRequiredService<ClipboardPinService>().LoadAsync();

        // The main-window, popup and command arguments are handled once the root folder, the
        // index and the pins are loaded, so what they open can read the notes.
        if (e.Args.Any(a => string.Equals(a, OpenMainWindowArgument, StringComparison.Ordinal))
            || e.Args.Any(a => a.StartsWith(CommandArgument, StringComparison.Ordinal))
            || e.Args.Any(a => a.StartsWith(OpenPopupArgument, StringComparison.Ordinal)))
        {
            // The jump list is built only when the process was launched with one of the handoff
            // arguments.
            BuildJumpList();
            if (e.Args.Any(a => string.Equals(a, OpenMainWindowArgument, StringComparison.Ordinal)))
            {
                // When the main-window flag is present, any popup argument is ignored; command
                // arguments are still run below.
                tray.OpenMainWindow();
            }
            else
            {
                // Only the first popup argument is used. Enum.TryParse matches PopupTab names, so
                // "--open-popup=Vault", as RestartAsync writes it from PopupTab.Vault, opens the
                // Vault tab, while an unknown name opens nothing.
                var popupArg = e.Args.FirstOrDefault(a => a.StartsWith(OpenPopupArgument, StringComparison.Ordinal));
                if (popupArg is not null
                    && Enum.TryParse(popupArg.Substring(OpenPopupArgument.Length), out PopupTab popupTab))
                {
                    var popup = _services.GetRequiredService<QuickPopupWindow>();
                    // BeginInvoke queues the toggle behind the startup work already on the
                    // dispatcher instead of opening the popup partway through startup.
                    Dispatcher.BeginInvoke(() => popup.Toggle(popupTab));
                }
            }

            // Jump list tasks hand their command over the command line.
            foreach (var command in e.Args.Where(a => a.StartsWith(CommandArgument, StringComparison.Ordinal)))
            {
                // Every command argument is queued separately, so "--command=settings
                // --command=new-note" runs both in the order given.
                var value = command.Substring(CommandArgument.Length);
                Dispatcher.BeginInvoke(() => RunCommand(tray, value));
            }
        }

        StartVaultAutoLock();
        _ = Dispatcher.InvokeAsync(_services.GetRequiredService<MainWindow>().ApplySettings);
    }

    /// <summary>
    /// Each task relaunches this executable with a command argument. That launch is a second
    /// instance carrying a handoff argument, so it takes over from the running instance and then
    /// runs the command once startup is done.
    /// </summary>
    private static void BuildJumpList()
    {
        var exe = Environment.ProcessPath;
        if (exe is null)
        {
            // Without a known executable path, no task could launch anything, so the jump list is
            // left unchanged.
            return;
        }

        var list = new JumpList { ShowFrequentCategory = false, ShowRecentCategory = false };
        list.JumpItems.Add(MakeTask(Loc.T("main.newItem"), "new-note"));
        list.JumpItems.Add(MakeTask(Loc.T("tray.workspaces"), "workspaces"));
        list.JumpItems.Add(MakeTask(Loc.T("tray.settings"), "settings"));
        // The localized titles come from Loc, so the list reflects whatever language Loc was
        // initialized with earlier in startup.
        JumpList.SetJumpList(Current, list);

        // The local function captures the non-null exe, so every task launches and takes its icon
        // from the same executable, using icon index 0.
        JumpTask MakeTask(string title, string command) => new()
        {
            Title = title,
            ApplicationPath = exe,
            Arguments = CommandArgument + command,
            IconResourcePath = exe,
            IconResourceIndex = 0
        };
    }

    /// <summary>
    /// Unknown command names fall through the switch and do nothing. Each tray task is started
    /// without being awaited, so its errors are not observed here.
    /// </summary>
    private static void RunCommand(TrayIconController tray, string command)
    {
        switch (command)
        {
            case "new-note":
                _ = tray.NewNoteAsync();
                break;
            case "settings":
                _ = tray.OpenSettingsAsync();
                break;
            case "workspaces":
                _ = tray.OpenWorkspacesAsync();
                break;
        }
    }

    /// <summary>
    /// The action string comes from HotkeyManager; any name not listed here is ignored.
    /// </summary>
    private void OnHotkeyPressed(object? sender, string action)
    {
        // Returns early when the container has not been built yet.
        if (_services is null)
        {
            return;
        }

        switch (action)
        {
            case "PopupClipboard":
                _services.GetRequiredService<QuickPopupWindow>().Toggle(PopupTab.Clipboard);
                break;
            case "PopupVault":
                _services.GetRequiredService<QuickPopupWindow>().Toggle(PopupTab.Vault);
                break;
            case "PopupNotes":
                _services.GetRequiredService<QuickPopupWindow>().Toggle(PopupTab.Notes);
                break;
            case "OpenMainWindow":
                _services.GetRequiredService<TrayIconController>().OpenMainWindow();
                break;
            case "NewNoteFromSelection":
                _ = NewNoteFromSelectionAsync();
                break;
            case "LockVault":
                _services.GetRequiredService<IVaultService>().Lock();
                break;
            // Pausing is toggled only while the clipboard manager is enabled, and the tray
            // notification reads the paused state after it has been changed.
            case "TogglePauseTracking":
                if (_services.GetRequiredService<ClipboardManagerSwitch>().Enabled)
                {
                    var trayController = _services.GetRequiredService<TrayIconController>();
                    trayController.SetTrackingPaused(!trayController.IsTrackingPaused);
                    trayController.Notify(trayController.IsTrackingPaused
                        ? Loc.T("tray.trackingPaused") : Loc.T("tray.trackingResumed"));
                }
                break;
        }
    }

    /// <summary>
    /// Runs unawaited from the hotkey handler, so every exception is caught and logged here instead
    /// of being lost in a discarded task.
    /// </summary>
    private async Task NewNoteFromSelectionAsync()
    {
        try
        {
            var content = await _services!.GetRequiredService<SelectionCapture>().CaptureAsync();
            // A null capture means no selection was obtained; the user is told and no dialog
            // opens.
            if (content is null)
            {
                _services.GetRequiredService<TrayIconController>().Notify(Loc.T("tray.noSelection"));
                return;
            }

            // The registered Func resolves a fresh transient NewItemFlow on each call, so every
            // note from a selection starts with its own flow. A null result means the dialog
            // produced nothing and the main window is left alone.
            var created = await _services.GetRequiredService<Func<NewItemFlow>>()()
                .ShowForTextAsync(content, Loc.T("main.newItem"), editableContent: true);
            if (created is not null)
            {
                await _services.GetRequiredService<MainWindow>().ShowNewNoteAsync(created);
            }
        }
        catch (Exception exception)
        {
            // GetService and the null-conditional calls let logging be skipped quietly instead of
            // throwing again from inside the catch.
            _services?.GetService<IAppLogger>()?.Error("Creating a note from the selection failed.", exception);
        }
    }

    /// <summary>
    /// Projects are purged one at a time; the first IOException or UnauthorizedAccessException ends
    /// the loop, so the remaining projects wait for the next start.
    /// </summary>
    private async Task PurgeRecycleBinsAsync(int days)
    {
        try
        {
            var bin = _services!.GetRequiredService<ProjectRecycleBin>();
            foreach (var project in bin.Projects())
            {
                await bin.PurgeExpiredAsync(project, days);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Retried on next start.
        }
    }

    /// <summary>
    /// The locker instance is captured by the input handler, so the same singleton gets every
    /// activity report.
    /// </summary>
    private void StartVaultAutoLock()
    {
        var locker = _services!.GetRequiredService<VaultAutoLocker>();
        _services.GetRequiredService<VaultLockTriggers>();
        // PreProcessInput sees all WPF input in this process; only keyboard and mouse input counts
        // as activity, which the locker's idle timing uses.
        InputManager.Current.PreProcessInput += (_, e) =>
        {
            if (e.StagingItem.Input is KeyboardEventArgs or MouseEventArgs)
            {
                locker.NotifyActivity();
            }
        };
    }

    /// <summary>
    /// DescribeProblems turns the registration results into messages; an empty list shows no box,
    /// and several problems are shown one per line.
    /// </summary>
    private static void ReportHotkeyProblems(IEnumerable<HotkeyRegistrationResult> results)
    {
        var problems = SettingsApplier.DescribeProblems(results);
        if (problems.Count > 0)
        {
            MessageBox.Show(string.Join(Environment.NewLine, problems), Loc.T("app.hotkeysTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Singletons here are created lazily on first resolve, so registration order does not matter;
    /// for example, the projects NoteService uses McpAutoTag, which is registered after it. Several
    /// factories take RootFolderPaths.Projects through a delegate, so the path is read when it is
    /// used, after the root folder has been chosen.
    /// </summary>
    private static ServiceProvider BuildServices()
    {
        var settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zaltavik", "settings.json");

        var services = new ServiceCollection();
        services.AddSingleton<ISettingsService>(new SettingsService(settingsPath));
        services.AddSingleton<HandOffSuggestions>();
        services.AddSingleton(new PlaceholderValueStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zaltavik", "placeholder-values.json")));
        services.AddSingleton<IAppLogger>(new FileAppLogger(LogFilePath));
        services.AddSingleton<GlobalErrorHandling>();
        services.AddSingleton<IRootFolderService, RootFolderService>();
        services.AddSingleton<RootFolderSetup>();
        services.AddSingleton<RootFolderPaths>();
        services.AddSingleton<ApplicationsGroup>();
        // ApplicationsGroup and FrequencyGroup are forwarded from their concrete registrations, so
        // the concrete type and the ISmartFolderGroup entry share one instance; resolving all
        // ISmartFolderGroup entries yields three groups, LanguageGroup included.
        services.AddSingleton<ISmartFolderGroup>(sp => sp.GetRequiredService<ApplicationsGroup>());
        services.AddSingleton<ISmartFolderGroup, LanguageGroup>();
        services.AddSingleton<FrequencyGroup>();
        services.AddSingleton<ISmartFolderGroup>(sp => sp.GetRequiredService<FrequencyGroup>());
        services.AddSingleton<SmartFolderService>();
        // SmartFolderService is passed in as the recorder, so resolving the history also creates
        // it and the three smart-folder groups.
        services.AddSingleton<IClipboardHistory>(sp =>
            new ClipboardHistory(200, recorder: sp.GetRequiredService<SmartFolderService>()));

        services.AddSingleton<NoteSerializer>();
        services.AddSingleton<AreaPathResolver>();
        services.AddSingleton<INoteRepository, NoteRepository>();
        services.AddSingleton<INoteFolderService, NoteFolderService>();
        services.AddSingleton<FolderTemplateAssignments>();
        services.AddSingleton<ITemplateService, TemplateService>();
        services.AddSingleton(sp => new ProjectRecycleBin(
            () => sp.GetRequiredService<RootFolderPaths>().Projects,
            sp.GetRequiredService<NoteSerializer>()));
        services.AddSingleton(sp => new ProjectHistory(
            () => sp.GetRequiredService<RootFolderPaths>().Projects,
            areaRootIsProject: false,
            serializer: sp.GetRequiredService<NoteSerializer>(),
            kind: HistoryAuthorKind.User));
        services.AddSingleton(sp => new MaintenanceService(
            sp.GetRequiredService<ProjectRecycleBin>(),
            sp.GetRequiredKeyedService<INoteRepository>("projects"),
            sp.GetRequiredService<ProjectHistory>()));
        // The "projects" key gives a second repository over the projects area, flagged as a
        // project repository and wired to the author and the user-kind ProjectHistory; unkeyed
        // resolves get the default repository.
        services.AddKeyedSingleton<INoteRepository>("projects", (sp, _) => new NoteRepository(
            AreaPathResolver.ForProjects(sp.GetRequiredService<RootFolderPaths>()),
            sp.GetRequiredService<NoteSerializer>(), isProject: true,
            author: sp.GetRequiredService<INoteAuthor>(),
            history: sp.GetRequiredService<ProjectHistory>()));
        services.AddKeyedSingleton<INoteFolderService>("projects", (sp, _) => new NoteFolderService(
            AreaPathResolver.ForProjects(sp.GetRequiredService<RootFolderPaths>()),
            sp.GetRequiredService<FolderTemplateAssignments>(), "projects"));
        // The index is built over the default, vault and projects repositories together, so one
        // index serves all three areas.
        services.AddSingleton(sp => new NoteIndex(
            sp.GetRequiredService<INoteRepository>(),
            sp.GetRequiredService<IVaultRepository>(),
            sp.GetRequiredService<IVaultService>(),
            sp.GetRequiredService<IAppLogger>(),
            sp.GetRequiredKeyedService<INoteRepository>("projects")));
        services.AddKeyedSingleton<NoteService>("projects", (sp, _) => new NoteService(
            sp.GetRequiredService<ITemplateService>(),
            sp.GetRequiredKeyedService<INoteRepository>("projects"),
            sp.GetRequiredKeyedService<INoteFolderService>("projects"),
            sp.GetRequiredService<NoteIndex>(),
            isProject: true,
            autoTag: sp.GetRequiredService<McpAutoTag>()));
        services.AddSingleton<McpAutoTag>();
        services.AddSingleton<McpProjectFocus>();
        services.AddSingleton<ProjectInfoService>();
        services.AddSingleton<ProjectKindService>();
        services.AddSingleton(sp => new NoteAreaMover(
            sp.GetRequiredService<INoteRepository>(),
            sp.GetRequiredKeyedService<INoteRepository>("projects"),
            sp.GetRequiredService<INoteFolderService>(),
            sp.GetRequiredKeyedService<INoteFolderService>("projects"),
            sp.GetRequiredService<NoteIndex>()));
        services.AddSingleton<SearchService>();
        services.AddSingleton<AdvancedSearchService>();
        services.AddSingleton<SearchPageViewModel>();
        services.AddSingleton<NotesWatcher>();
        // The projects watcher, started in OnStartup beside the snippets watcher.
        services.AddKeyedSingleton<NotesWatcher>("projects", (sp, _) =>
        {
            var paths = sp.GetRequiredService<RootFolderPaths>();
            var index = sp.GetRequiredService<NoteIndex>();
            var logger = sp.GetRequiredService<IAppLogger>();
            return new NotesWatcher(paths, index, null, logger, true);
        });

        services.AddSingleton<IPinnedClipboardStore, PinnedClipboardStore>();
        services.AddSingleton<ClipboardPinService>();
        services.AddSingleton<ClipboardMonitor>();
        services.AddSingleton<ClipboardManagerSwitch>();
        services.AddSingleton<CurrentUser>();
        services.AddSingleton<INoteAuthor>(sp => sp.GetRequiredService<CurrentUser>());
        services.AddSingleton<HotkeyManager>();
        services.AddSingleton<ClipboardWriter>();
        services.AddSingleton<SelectionCapture>();
        services.AddSingleton<SecureClipboard>();
        services.AddSingleton<PasteService>();
        // INotifier is forwarded to the tray controller, so services that notify share the one
        // tray icon.
        services.AddSingleton<INotifier>(sp => sp.GetRequiredService<TrayIconController>());

        services.AddSingleton<CryptoService>();
        services.AddKeyedSingleton<INoteFolderService>("vault", (sp, _) => new NoteFolderService(
            AreaPathResolver.ForVault(sp.GetRequiredService<RootFolderPaths>()),
            sp.GetRequiredService<FolderTemplateAssignments>(), "vault"));
        services.AddSingleton(sp => new VaultNoteService(
            sp.GetRequiredService<ITemplateService>(),
            sp.GetRequiredService<IVaultRepository>(),
            sp.GetRequiredKeyedService<INoteFolderService>("vault"),
            sp.GetRequiredService<NoteIndex>()));
        services.AddSingleton(sp => new NoteMover(
            sp.GetRequiredService<INoteRepository>(),
            sp.GetRequiredService<IVaultRepository>(),
            sp.GetRequiredService<INoteFolderService>(),
            sp.GetRequiredKeyedService<INoteFolderService>("vault"),
            sp.GetRequiredService<NoteIndex>()));
        services.AddSingleton<VaultNoteSerializer>();
        services.AddSingleton<VaultService>();
        // Forwarding keeps VaultService and IVaultService as one instance, so locking through
        // either affects the same vault state.
        services.AddSingleton<IVaultService>(sp => sp.GetRequiredService<VaultService>());
        services.AddSingleton<IVaultRepository>(sp => new VaultRepository(
            AreaPathResolver.ForVault(sp.GetRequiredService<RootFolderPaths>()),
            sp.GetRequiredService<IVaultService>(), sp.GetRequiredService<VaultNoteSerializer>(),
            author: sp.GetRequiredService<INoteAuthor>()));
        // The five-minute value is only the constructor's starting timeout; saved settings are
        // pushed into the running services later in startup.
        services.AddSingleton(sp => new VaultAutoLocker(
            sp.GetRequiredService<IVaultService>(), TimeSpan.FromMinutes(5)));
        services.AddSingleton<VaultLockTriggers>();

        services.AddSingleton(new ShareLinkStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zaltavik", "shares.json")));
        services.AddSingleton<INetworkProfile, NetworkProfile>();
        // The active workspace is read through a delegate at call time, so SharedPageService picks
        // up the workspace current at each call and does not resolve NetworkSharingService while
        // it is being built.
        services.AddSingleton(sp => new SharedPageService(
            sp.GetRequiredService<ShareLinkStore>(), sp.GetRequiredService<INoteRepository>(),
            () => sp.GetRequiredService<NetworkSharingService>().ActiveWorkspace,
            new MarkdownHtmlRenderer.CodeHighlighter(SharingHighlighter.Highlight),
            mermaidScriptUrl: "/a/mermaid.min.js",
            logoUrl: "/a/logo.png",
            otherRepositories: new Dictionary<NoteArea, INoteRepository>
            {
                [NoteArea.Projects] = sp.GetRequiredKeyedService<INoteRepository>("projects")
            }));
        services.AddSingleton<ShareHttpServer>();
        services.AddSingleton<NetworkSharingService>();

        services.AddSingleton(sp => new NoteService(
            sp.GetRequiredService<ITemplateService>(),
            sp.GetRequiredService<INoteRepository>(),
            sp.GetRequiredService<INoteFolderService>(),
            sp.GetRequiredService<NoteIndex>(),
            isProject: false,
            autoTag: sp.GetRequiredService<McpAutoTag>()));
        // The vault note service is fetched with GetService and not GetRequiredService, unlike the
        // two NoteService dependencies.
        services.AddSingleton(sp => new ClipboardNoteService(
            sp.GetRequiredService<NoteService>(),
            sp.GetService<VaultNoteService>(),
            sp.GetRequiredKeyedService<NoteService>("projects")));
        services.AddTransient<DestinationPickerViewModel>();
        services.AddTransient<ItemDialogViewModel>();
        services.AddTransient<ItemDialog>();
        // Singletons cannot hold a transient dialog, so they are given a factory that resolves a
        // fresh ItemDialog each time it is called; the NewItemFlow factory below works the same
        // way.
        services.AddSingleton<Func<ItemDialog>>(sp => () => sp.GetRequiredService<ItemDialog>());
        services.AddTransient<NewItemFlow>();
        services.AddSingleton<Func<NewItemFlow>>(sp => () => sp.GetRequiredService<NewItemFlow>());
        services.AddSingleton<ThemeService>();
        services.AddSingleton<SettingsApplier>();
        services.AddTransient<SettingsWindow>();
        services.AddTransient<WorkspacesDialog>();
        services.AddTransient<AboutDialog>();
        services.AddSingleton<QuickPopupViewModel>();
        services.AddSingleton<QuickPopupWindow>();
        services.AddSingleton<EditorViewModel>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
        services.AddSingleton<TrayIconController>();

        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The order of steps matters. Visibility is read before flushing, edits reach disk, the guard
    /// is released so the new process can acquire it instead of waiting for a takeover, and this
    /// process exits only after the history pipe has been drained.
    /// </summary>
    public async Task RestartAsync()
    {
        if (_services is null)
        {
            return;
        }

        var window = _services.GetRequiredService<MainWindow>();
        var reopenMainWindow = window.IsVisible;
        var reopenPopupTab = ReopenPopupTab;
        await window.FlushEditsAsync();      // every edited item reaches disk before the handoff
        _instanceGuard?.Dispose();

        var startInfo = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true };
        // A popup tab takes priority, then the main window, then "--background". For example,
        // ReopenPopupTab = Clipboard gives "--open-popup=Clipboard", which OnStartup parses back
        // into PopupTab.Clipboard.
        startInfo.Arguments = reopenPopupTab is { } openTab
            ? OpenPopupArgument + openTab
            : reopenMainWindow ? OpenMainWindowArgument : "--background";
        var pipeDrained = Task.CompletedTask;
        var history = _services.GetRequiredService<IClipboardHistory>();
        // History goes through the pipe only when at least one unpinned entry exists; pinned
        // entries come back from the pin store at startup, but when the pipe is used, every entry
        // in Items is serialised.
        if (history.Items.Any(i => !i.IsPinned))
        {
            var (pipeName, drained) = HistoryHandoff.Send(ClipboardHistoryEntry.Serialize(history.Items));
            // The literal must stay equal to HistoryPipeArgument, because OnStartup finds the pipe
            // name by that prefix.
            startInfo.Arguments += " --history-pipe=" + pipeName;
            pipeDrained = drained;
        }

        Process.Start(startInfo);
        // The new process must read the pipe before this one exits; with no unpinned history,
        // pipeDrained is already complete and shutdown follows at once.
        await pipeDrained;
        Shutdown();
    }

    /// <inheritdoc />
    protected override void OnExit(ExitEventArgs e)
    {
        if (_services is not null)
        {
            // Sharing is told about the exit before the container is disposed, and GetService
            // skips that step when no NetworkSharingService can be resolved.
            _services.GetService<NetworkSharingService>()?.OnExit();
        }
        // The container is disposed before the guard, so services finish disposing before the
        // guard is given up.
        _services?.Dispose();
        _instanceGuard?.Dispose();
        base.OnExit(e);
    }
}
