/*
 * Hotkey modifier keys as bit flags that combine; None is zero.
 */
namespace Zaltavik.Core.Hotkeys;

[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 0x0001,
    Ctrl = 0x0002,
    Shift = 0x0004,
    Win = 0x0008
}
