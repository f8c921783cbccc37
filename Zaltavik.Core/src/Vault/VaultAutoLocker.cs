namespace Zaltavik.Core.Vault;

/// <summary>
/// Locks the vault after a period without activity.
/// </summary>
public sealed class VaultAutoLocker : IDisposable
{
    private static readonly TimeSpan ActivityResolution = TimeSpan.FromSeconds(1);
    private readonly IVaultService _vault;
    private readonly TimeProvider _timeProvider;
    private readonly object _lock = new();
    private ITimer? _timer;
    private TimeSpan _timeout;
    private long _lastResetTimestamp;
    private bool _disposed;

    public VaultAutoLocker(IVaultService vault, TimeSpan timeout, TimeProvider? timeProvider = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);

        _vault = vault;
        _timeout = timeout;
        _timeProvider = timeProvider ?? TimeProvider.System;

        _vault.StateChanged += OnVaultStateChanged;

        if (_vault.IsUnlocked)
        {
            StartTimer();
        }
    }

    /// <summary>
    /// Changes the idle period. A vault that is already unlocked restarts with the new period.
    /// </summary>
    /// <param name="timeout">The time after which the vault will lock itself.</param>
    public void SetTimeout(TimeSpan timeout)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);

        lock (_lock)
        {
            _timeout = timeout;
        }

        if (_vault.IsUnlocked)
        {
            StartTimer();
        }
    }

    /// <summary>
    /// Restarts the idle period. Activity within a second of the last restart is ignored.
    /// </summary>
    public void NotifyActivity()
    {
        lock (_lock)
        {
            if (_disposed || _timer is null)
            {
                return;
            }

            if (_timeProvider.GetElapsedTime(_lastResetTimestamp) < ActivityResolution)
            {
                return;
            }

            _lastResetTimestamp = _timeProvider.GetTimestamp();
            _timer.Change(_timeout, Timeout.InfiniteTimeSpan);
        }
    }

    public TimeSpan Period
    {
        get
        {
            lock (_lock)
            {
                return _timeout;
            }
        }
    }

    /// <summary>
    /// The time until the next automatic lock when the timer is running. <see langword="null" /> means no timer.
    /// </summary>
    public TimeSpan? Remaining
    {
        get
        {
            lock (_lock)
            {
                if (_disposed || _timer is null)
                {
                    return null;
                }

                var left = _timeout - _timeProvider.GetElapsedTime(_lastResetTimestamp);
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }

        _vault.StateChanged -= OnVaultStateChanged;
    }

    private void OnVaultStateChanged(object? sender, EventArgs e)
    {
        if (_vault.IsUnlocked)
        {
            StartTimer();
        }
        else
        {
            StopTimer();
        }
    }

    private void StartTimer()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _timer?.Dispose();
            _lastResetTimestamp = _timeProvider.GetTimestamp();
            _timer = _timeProvider.CreateTimer(_ => _vault.Lock(), null, _timeout, Timeout.InfiniteTimeSpan);
        }
    }

    private void StopTimer()
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
