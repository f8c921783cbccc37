namespace Zaltavik.Core.Hotkeys;

/// <summary>A global key combination: any set of modifiers and exactly one key.</summary>
/// <param name="Key">The key name, first letter upper case (<c>F</c>, <c>P</c>, <c>5</c>, <c>Space</c>).</param>
public sealed record HotkeyGesture(HotkeyModifiers Modifiers, string Key)
{
    /// <summary>True when both Ctrl and Alt are held - what defends against keyboard layouts that need AltGr.</summary>
    public bool UsesCtrlAlt =>
        Modifiers.HasFlag(HotkeyModifiers.Ctrl) && Modifiers.HasFlag(HotkeyModifiers.Alt);

    /// <summary>Parses a stored value such as <c>Ctrl+Alt+F</c>.</summary>
    public static bool TryParse(string? text, out HotkeyGesture? gesture)
    {
        gesture = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var modifiers = HotkeyModifiers.None;
        string? key = null;

        // "Ctrl++" splits into an empty token and is rejected, so '+' itself cannot be the key.
        foreach (var token in text.Split('+'))
        {
            var part = token.Trim();
            if (part.Length == 0)
                return false;

            var modifier = ParseModifier(part);
            if (modifier != HotkeyModifiers.None)
            {
                // Synonyms map to one flag, so "Ctrl+Control+F" is rejected too.
                if (modifiers.HasFlag(modifier))
                    return false; // the same modifier twice is not a gesture

                modifiers |= modifier;
                continue;
            }

            if (key is not null)
                return false; // more than one key - Zaltavik registers one combination, not a chord

            key = NormalizeKey(part);
        }

        if (key is null || modifiers == HotkeyModifiers.None)
            return false; // a letter alone would capture normal typing; Zaltavik refuses to

        gesture = new HotkeyGesture(modifiers, key);
        return true;
    }

    public override string ToString()
    {
        var parts = new List<string>();
        // Modifiers are always written in a fixed order, so equal gestures give the same text
        // whatever order they were typed in.
        if (Modifiers.HasFlag(HotkeyModifiers.Ctrl)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
        parts.Add(Key);

        return string.Join('+', parts);
    }

    private static HotkeyModifiers ParseModifier(string token) => token.ToLowerInvariant() switch
    {
        "ctrl" or "control" => HotkeyModifiers.Ctrl,
        "alt" => HotkeyModifiers.Alt,
        "shift" => HotkeyModifiers.Shift,
        "win" or "windows" => HotkeyModifiers.Win,
        _ => HotkeyModifiers.None
    };

    private static string NormalizeKey(string token) =>
        token.Length == 1 ? token.ToUpperInvariant() : char.ToUpperInvariant(token[0]) + token[1..].ToLowerInvariant();
}
