using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using Zaltavik.Core.Hotkeys;

namespace Zaltavik.App.Interop;

/// <summary>
/// Registers the global shortcuts (RegisterHotKey) on a message-only window and raises
/// <see cref="Pressed"/> with the action of each WM_HOTKEY.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;
    private static readonly IntPtr MessageOnlyParent = new(-3);

    private readonly HwndSource _window;
    private readonly Dictionary<int, string> _actions = [];
    private int _nextId;

    /// <summary>Creates the window that receives the hotkeys; must run on the UI thread.</summary>
    public HotkeyManager()
    {
        _window = new HwndSource(new HwndSourceParameters("Zaltavik hotkeys")
        {
            ParentWindow = MessageOnlyParent,
            WindowStyle = 0
        });
        _window.AddHook(WndProc);
    }

    /// <summary>Raised on the UI thread with the action id (see <c>HotkeyActions</c>).</summary>
    public event EventHandler<string>? Pressed;

    /// <summary>
    /// Replaces every registered shortcut with <paramref name="hotkeys"/> (action id to shortcut
    /// text) and reports each action's outcome.
    /// </summary>
    public IReadOnlyList<HotkeyRegistrationResult> RegisterAll(IReadOnlyDictionary<string, string> hotkeys)
    {
        UnregisterAll();
        var results = new List<HotkeyRegistrationResult>();
        var taken = new HashSet<HotkeyGesture>();
        foreach (var (action, text) in hotkeys)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                results.Add(new HotkeyRegistrationResult(action, HotkeyStatus.Cleared, string.Empty, false));
                continue;
            }

            if (!HotkeyGesture.TryParse(text, out var gesture) || VirtualKey(gesture!.Key) is not (> 0 and var key))
            {
                results.Add(new HotkeyRegistrationResult(action, HotkeyStatus.Invalid, text, false));
                continue;
            }

            var status = HotkeyStatus.Duplicate;
            if (taken.Add(gesture))
            {
                var id = ++_nextId;
                // The modifier flags share their values with MOD_ALT/CONTROL/SHIFT/WIN; holding the
                // keys down does not repeat the action.
                status = RegisterHotKey(_window.Handle, id, (uint)gesture.Modifiers | ModNoRepeat, (uint)key)
                    ? HotkeyStatus.Registered
                    : HotkeyStatus.InUse;
                if (status == HotkeyStatus.Registered)
                    _actions[id] = action;
            }
            results.Add(new HotkeyRegistrationResult(action, status, text, gesture.UsesCtrlAlt));
        }
        return results;
    }

    /// <summary>
    /// The virtual-key code of a key name such as <c>F</c>, <c>5</c>, <c>F12</c> or <c>Space</c>;
    /// zero when the name is not a key.
    /// </summary>
    private static int VirtualKey(string name)
    {
        // WPF names the digit keys D0-D9, and a bare number would parse as an enum value.
        var keyName = name.Length == 1 && char.IsAsciiDigit(name[0]) ? "D" + name : name;
        return !char.IsAsciiDigit(keyName[0]) && Enum.TryParse<Key>(keyName, true, out var key) && Enum.IsDefined(key)
            ? KeyInterop.VirtualKeyFromKey(key)
            : 0;
    }

    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == WmHotkey && _actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            Pressed?.Invoke(this, action);
        }
        return IntPtr.Zero;
    }

    private void UnregisterAll()
    {
        foreach (var id in _actions.Keys)
            UnregisterHotKey(_window.Handle, id);
        _actions.Clear();
    }

    public void Dispose()
    {
        UnregisterAll();
        _window.Dispose();
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr window, int id);
}
