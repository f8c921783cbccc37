using System.Runtime.InteropServices;

namespace Zaltavik.App.Interop;

/// <summary>
/// Synthesised keyboard input (SendInput) for the paste and selection shortcuts sent to
/// another application.
/// </summary>
internal static class KeyboardInput
{
    public const ushort VkC = 0x43;
    public const ushort VkV = 0x56;

    private const ushort VkShift = 0x10;
    private const ushort VkControl = 0x11;
    private const ushort VkMenu = 0x12;
    private const ushort VkLWin = 0x5B;
    private const ushort VkRWin = 0x5C;
    private const uint InputKeyboard = 1;
    private const uint KeyEventFKeyUp = 0x0002;

    /// <summary>
    /// Waits until the user has let go of Shift, Alt and the Windows keys (up to a second), so
    /// the shortcut that started the action does not mix into the keys sent next.
    /// </summary>
    public static async Task WaitForModifiersReleasedAsync()
    {
        for (var i = 0; i < 20 && (IsDown(VkShift) || IsDown(VkMenu) || IsDown(VkLWin) || IsDown(VkRWin) || IsDown(VkControl)); i++)
            await Task.Delay(50);
    }

    /// <summary>Sends Ctrl plus <paramref name="key"/> to the foreground window; false when input was blocked.</summary>
    public static bool SendCtrlPlus(ushort key)
    {
        INPUT[] inputs =
        [
            Key(VkControl, 0),
            Key(key, 0),
            Key(key, KeyEventFKeyUp),
            Key(VkControl, KeyEventFKeyUp)
        ];
        // SendInput returns how many events it inserted; fewer means another desktop or a
        // higher-integrity window (UIPI) refused them.
        return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) == inputs.Length;
    }

    private static bool IsDown(ushort key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    private static INPUT Key(ushort key, uint flags) => new()
    {
        Type = InputKeyboard,
        Data = new InputUnion { Keyboard = new KEYBDINPUT { VirtualKey = key, Flags = flags } }
    };

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint Type;
        public InputUnion Data;
    }

    /// <summary>The mouse member is listed only so the union has its native (largest) size.</summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT Mouse;
        [FieldOffset(0)] public KEYBDINPUT Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }
}
