using Microsoft.Win32;
using Zaltavik.Core.Vault;

namespace Zaltavik.App.Interop;

/// <summary>
/// Locks the vault when the session is locked or disconnected and when the machine suspends,
/// so an unlocked vault is never left behind an unattended screen.
/// </summary>
public sealed class VaultLockTriggers : IDisposable
{
    private readonly IVaultService _vault;

    /// <summary>Starts listening at once; nothing else is needed.</summary>
    public VaultLockTriggers(IVaultService vault)
    {
        _vault = vault;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        if (e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.ConsoleDisconnect
            or SessionSwitchReason.RemoteDisconnect or SessionSwitchReason.SessionLogoff)
            _vault.Lock();
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
            _vault.Lock();
    }

    /// <summary>SystemEvents are static, so the handlers are removed explicitly.</summary>
    public void Dispose()
    {
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
    }
}
