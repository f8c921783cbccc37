using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Clipboard.SmartFolders;

namespace Zaltavik.App.Interop;

/// <summary>
/// One text copied by another application, with the process it came from.
/// </summary>
/// <param name="Text">The copied text.</param>
/// <param name="SourceApp">The user-facing name of the source application.</param>
/// <param name="ExecutableName">The source executable's file name, for example <c>chrome.exe</c>.</param>
/// <param name="FileDescription">The file description stored in the source executable.</param>
public sealed record ClipboardCopy(string Text, string? SourceApp, string? ExecutableName, string? FileDescription);

/// <summary>
/// Listens for clipboard updates (WM_CLIPBOARDUPDATE on a message-only window) and raises
/// <see cref="ClipboardCaptured"/> for each text copy that may be recorded.
/// </summary>
public sealed class ClipboardMonitor : IDisposable
{
    private const int WmClipboardUpdate = 0x031D;
    private static readonly IntPtr MessageOnlyParent = new(-3);

    private readonly uint _excludeFormat = RegisterClipboardFormat(SecureClipboard.ExcludeFromMonitors);
    private HwndSource? _window;
    private bool _isDisabled;

    /// <summary>Raised on the UI thread for each copy that passes the switches and the app filter.</summary>
    public event EventHandler<ClipboardCopy>? ClipboardCaptured;

    /// <summary>
    /// The clipboard manager setting switched off. Switching it on starts listening if startup did
    /// not.
    /// </summary>
    public bool IsDisabled
    {
        get => _isDisabled;
        set
        {
            _isDisabled = value;
            if (!value)
                Start();
        }
    }

    /// <summary>Tracking paused from the tray or the shortcut; copies are ignored meanwhile.</summary>
    public bool IsPaused { get; set; }

    /// <summary>Which applications' copies are recorded.</summary>
    public CapturedApps CapturedApps { get; } = new();

    /// <summary>Starts listening; a second call does nothing. Must run on the UI thread.</summary>
    public void Start()
    {
        if (_window is not null)
            return;

        _window = new HwndSource(new HwndSourceParameters("Zaltavik clipboard monitor")
        {
            ParentWindow = MessageOnlyParent,
            WindowStyle = 0
        });
        _window.AddHook(WndProc);
        AddClipboardFormatListener(_window.Handle);
    }

    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == WmClipboardUpdate)
            OnClipboardUpdate();
        return IntPtr.Zero;
    }

    private void OnClipboardUpdate()
    {
        // Content marked as excluded (secrets from this app or a password manager) is never read.
        if (IsDisabled || IsPaused || IsClipboardFormatAvailable(_excludeFormat))
            return;

        var path = ClipboardSourceResolver.SourcePath();
        var executable = path is null ? null : Path.GetFileName(path);
        if (!CapturedApps.IsCaptured(executable))
            return;

        var text = ReadText();
        if (string.IsNullOrWhiteSpace(text))
            return;

        var description = path is null ? null : FileVersionInfo.GetVersionInfo(path).FileDescription;
        var sourceApp = executable is null ? null : KnownApplications.FriendlyName(executable, description);
        ClipboardCaptured?.Invoke(this, new ClipboardCopy(text, sourceApp, executable, description));
    }

    private static string? ReadText()
    {
        // The writer may still hold the clipboard open right after the update; a few short
        // retries cover that.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                return Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch (ExternalException)
            {
                Thread.Sleep(20);
            }
        }
        return null;
    }

    public void Dispose()
    {
        if (_window is null)
            return;
        RemoveClipboardFormatListener(_window.Handle);
        _window.Dispose();
        _window = null;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr window);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string name);
}
