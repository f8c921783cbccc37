namespace Zaltavik.Core.Clipboard;

/// <summary>
/// The lock-free manager on/off gate the watcher consults before recording a copy —
/// pausing leaves the clipboard itself alone (Windows still owns WM_CLIPBOARDUPDATE; we
/// simply stop appending text). Plain thread-safe state, no Win32.
/// </summary>
public sealed class ClipboardManagerSwitch
{
    /// <summary>
    /// Volatile so a read on the watcher thread sees a Set from the UI thread without a lock.
    /// </summary>
    private volatile bool _enabled = true;

    public bool Enabled => _enabled;

    public event EventHandler? Changed;

    public void Set(bool enabled)
    {
        // Setting the same value again raises no Changed event, so subscribers only react to real
        // transitions.
        if (_enabled == enabled)
        {
            return;
        }

        _enabled = enabled;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
