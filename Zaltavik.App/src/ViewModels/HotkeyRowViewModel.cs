using CommunityToolkit.Mvvm.ComponentModel;

namespace Zaltavik.App.ViewModels;

/// <summary>
/// The Hotkeys settings row: the action's friendly name beside its current binding, and the capture
/// panel's warning.
/// </summary>
public sealed partial class HotkeyRowViewModel : ObservableObject
{
    public HotkeyRowViewModel(string action, string name, string hotkey)
    {
        Action = action;
        Name = name;
        // Sets the field rather than Text, so construction raises no change notifications. Keys
        // later splits the text on '+', trimming each part and dropping empty ones: "Ctrl +
        // Shift+K" gives Ctrl, Shift, K.
        _text = hotkey;
    }

    public string Action { get; }

    public string Name { get; }

    /// <summary>Current binding, as displayed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Keys), nameof(HasKeys))]
    private string _text;

    /// <summary>The binding as its individual keys — rendered as keycaps in the grid.</summary>
    public IReadOnlyList<string> Keys => Text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Whether the action has a binding at all.</summary>
    public bool HasKeys => Text.Length > 0;

    /// <summary>
    /// An empty string means no warning. HasWarning is re-notified whenever this changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWarning))]
    private string _warning = string.Empty;

    public bool HasWarning => Warning.Length > 0;
}
