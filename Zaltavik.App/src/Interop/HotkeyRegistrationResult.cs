namespace Zaltavik.App.Interop;

/// <summary>
/// How the shortcut of one action fared when the hotkeys were registered.
/// </summary>
/// <param name="Action">The action id, as in <c>HotkeyActions</c>.</param>
/// <param name="Status">Whether the shortcut is now active, and why not.</param>
/// <param name="HotkeyText">The shortcut as it was given.</param>
/// <param name="AltGrWarning">The shortcut uses Ctrl+Alt, which AltGr produces on some keyboard layouts.</param>
public sealed record HotkeyRegistrationResult(string Action, HotkeyStatus Status, string HotkeyText, bool AltGrWarning);
