/*
 * Copies one AppSettings snapshot into the running services, view models and application
 * resources, then registers hotkeys and returns their per-action results. Counts and timeouts that
 * must be positive are floored before being passed on, and the popup opacity is clamped.
 * DescribeProblems turns those results into localized lines and labels each action through
 * HotkeyActions.
 */
using Zaltavik.App.Interop;
using Zaltavik.App.Sharing;
using Zaltavik.App.ViewModels;
using Zaltavik.Core.Clipboard;
using System.Windows;
using Zaltavik.Core.Clipboard.SmartFolders;
using Zaltavik.Core.Search;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Vault;

namespace Zaltavik.App.Startup;

/// <summary>
/// Pushes persisted settings into the running services and registers hotkeys.
/// Called at startup and after the settings view saves.
/// </summary>
public sealed class SettingsApplier
{
    private readonly IClipboardHistory _history;
    private readonly SecureClipboard _secureClipboard;
    private readonly VaultAutoLocker _autoLocker;
    private readonly HotkeyManager _hotkeys;
    private readonly ThemeService _theme;
    private readonly EditorViewModel _editor;
    private readonly MainViewModel _main;
    private readonly ClipboardMonitor _monitor;
    private readonly ClipboardManagerSwitch _clipboardSwitch;
    private readonly QuickPopupViewModel _popup;
    private readonly CurrentUser _currentUser;
    private readonly McpAutoTag _autoTag;
    private readonly NetworkSharingService _sharing;
    private readonly SmartFolderService _smartFolders;

    /// <summary> Creates a new instance.</summary>
    public SettingsApplier(
        IClipboardHistory history,
        SecureClipboard secureClipboard,
        VaultAutoLocker autoLocker,
        HotkeyManager hotkeys,
        ThemeService theme,
        EditorViewModel editor,
        MainViewModel main,
        ClipboardMonitor monitor,
        NetworkSharingService sharing,
        SmartFolderService smartFolders,
        ClipboardManagerSwitch clipboardSwitch,
        QuickPopupViewModel popup,
        CurrentUser currentUser,
        McpAutoTag autoTag)
    {
        _autoTag = autoTag;
        _currentUser = currentUser;
        _clipboardSwitch = clipboardSwitch;
        _popup = popup;
        _smartFolders = smartFolders;
        _monitor = monitor;
        _sharing = sharing;
        _main = main;
        _history = history;
        _secureClipboard = secureClipboard;
        _autoLocker = autoLocker;
        _hotkeys = hotkeys;
        _theme = theme;
        _editor = editor;
    }

    /// <summary>Applies settings and returns per-action hotkey registration results.</summary>
    public IReadOnlyList<HotkeyRegistrationResult> Apply(AppSettings settings)
    {
        _currentUser.Apply(settings.Profile);
        _autoTag.Apply(settings);
        _theme.Apply(settings.Theme);
        _editor.DefaultMode = settings.NoteOpenMode;
        _main.AllowDragDrop = settings.AllowDragDrop;
        // Clamped into 0.4 to 1.0, so a saved 0.2 applies as 0.4 and a saved 1.5 as 1.0.
        Application.Current.Resources["PopupTintOpacity"] = Math.Clamp(settings.PopupOpacity, 0.4, 1.0);
        _sharing.Apply(settings);
        // The monitor and the switch get the same setting, inverted here because the monitor's
        // property is IsDisabled.
        _monitor.IsDisabled = !settings.ClipboardManagerEnabled;
        _clipboardSwitch.Set(settings.ClipboardManagerEnabled);
        _popup.ToolkitOnlyDefault = settings.PopupToolkitFilter;
        // The spread copies the tags into a new collection, so later edits to settings.ToolkitTags
        // do not change these criteria.
        _popup.ToolkitCriteria =
            new ToolkitCriteria(settings.ToolkitSecrets, settings.ToolkitCodeBlocks, [.. settings.ToolkitTags], settings.ToolkitPinned);
        // A stored zero or negative limit becomes 1, so MaxItems is never below 1.
        _history.MaxItems = Math.Max(1, settings.MaxHistoryItems);
        _monitor.CapturedApps.Set(settings.CapturedClipboardApps);
        _monitor.CapturedApps.OnlySelected = settings.CaptureOnlySelectedApps;
        _smartFolders.Configure(settings.EnabledSmartFolderGroups, settings.ShowSmartFolders,
            settings.SmartFolderOrder, settings.SmartFolderOptions);
        // Both timeouts are floored at one unit: a stored 0 clears after 1 second here and locks
        // after 1 minute below.
        _secureClipboard.ClearAfter = TimeSpan.FromSeconds(Math.Max(1, settings.ClipboardClearSeconds));
        _autoLocker.SetTimeout(TimeSpan.FromMinutes(Math.Max(1, settings.VaultAutoLockMinutes)));
        // Hotkeys are registered last, after every other setting is applied, and the results go
        // back to the caller.
        return _hotkeys.RegisterAll(settings.Hotkeys);
    }

    /// <summary>The user-facing lines for hotkeys that did not take, for the tray tip.</summary>
    public static IReadOnlyList<string> DescribeProblems(IEnumerable<HotkeyRegistrationResult> results)
    {
        var problems = new List<string>();
        foreach (var result in results)
        {
            // Action ids unknown to HotkeyActions show as the raw id.
            var name = HotkeyActions.DisplayName(result.Action);
            // Statuses other than Invalid, Duplicate and InUse add no line of their own.
            switch (result.Status)
            {
                case HotkeyStatus.Invalid:
                    problems.Add(Core.Localization.Loc.F("hotkey.invalid", name, result.HotkeyText));
                    break;
                case HotkeyStatus.Duplicate:
                    problems.Add(Core.Localization.Loc.F("hotkey.duplicate", name, result.HotkeyText));
                    break;
                case HotkeyStatus.InUse:
                    problems.Add(Core.Localization.Loc.F("hotkey.inUse", name, result.HotkeyText));
                    break;
            }
            // An AltGr warning adds its own line except for Invalid hotkeys; for example, a
            // Duplicate with the warning yields two lines, while an Invalid one yields only one.
            if (result.AltGrWarning && result.Status != HotkeyStatus.Invalid)
                problems.Add(Core.Localization.Loc.F("hotkey.altGr", name, result.HotkeyText));
        }
        // An empty list means no result matched any of the cases above.
        return problems;
    }
}
