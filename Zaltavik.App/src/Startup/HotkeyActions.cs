/*
 * Holds the fixed list of bindable actions as id and display-name pairs, with labels resolved
 * through Loc.T once when the type initializes, and maps an id back to its label.
 */
using Zaltavik.Core.Localization;

namespace Zaltavik.App.Startup;

/// <summary>The actions the user can bind global shortcuts to.</summary>
public static class HotkeyActions
{
    public static IReadOnlyList<(string Id, string Name)> All { get; } =
    [
        ("PopupClipboard", "Popup – Clipboard"),
        ("PopupNotes", Loc.T("hotkey.popupNotes")),
        ("PopupVault", Loc.T("hotkey.popupVault")),
        ("NewNoteFromSelection", Loc.T("hotkey.newNoteFromSelection")),
        ("OpenMainWindow", Loc.T("popup.openMain")),
        ("TogglePauseTracking", Loc.T("hotkey.togglePause")),
        ("LockVault", Loc.T("hotkey.lockVault"))
    ];

    /// <summary>
    /// An unknown id matches nothing, so FirstOrDefault yields the default tuple whose Name is
    /// null; for example "Foo" falls back to "Foo" itself.
    /// </summary>
    public static string DisplayName(string action) =>
        All.FirstOrDefault(a => a.Id == action).Name ?? action;
}
