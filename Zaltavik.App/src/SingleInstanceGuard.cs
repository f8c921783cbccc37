namespace Zaltavik.App;

/// <summary>
/// Keeps the shell down to one instance and lets a later launch that has work to do take
/// over from the running one.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    /// <summary>
    /// The "Global\" prefix shares the name across all sessions, so the machine runs one instance.
    /// </summary>
    public const string GlobalInstanceName = @"Global\Zaltavik";

    /// <summary>
    /// The "Local\" prefix scopes the name to the current session, so other user sessions each
    /// get their own instance.
    /// </summary>
    public const string LocalInstanceName = @"Local\Zaltavik";

    /// <summary>How long a later launch waits for the running instance to hand over.</summary>
    private static readonly TimeSpan TakeoverTimeout = TimeSpan.FromSeconds(20);

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _takeoverSignal;
    private RegisteredWaitHandle? _registration;
    private bool _owned;
    private bool _disposed;

    public SingleInstanceGuard(string name)
    {
        _mutex = new Mutex(false, name);

        // Auto-reset means one Set wakes one wait and then clears, so each request fires the
        // handler once.
        _takeoverSignal = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Takeover");
    }

    /// <summary>
    /// Raised in the owning instance when a later launch asks it to hand over. Handlers run on
    /// thread-pool threads, so subscribers have to marshal onto the UI thread themselves.
    /// </summary>
    public event EventHandler? TakeoverRequested;

    /// <summary>Takes the name when no other instance holds it.</summary>
    public bool Acquire() => Own(TimeSpan.Zero);

    /// <summary>Asks the running instance to hand over, then waits for it to give up the name.</summary>
    public bool WaitForTakeover()
    {
        _takeoverSignal.Set();
        return Own(TakeoverTimeout);
    }

    private bool Own(TimeSpan timeout)
    {
        try
        {
            _owned = _mutex.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner ended without releasing the name; the wait still acquired it.
            _owned = true;
        }

        if (_owned)
        {
            // A request no owner consumed (one sent while the name was free) is cleared, so the new
            // owner does not hand over to nobody.
            _takeoverSignal.Reset();
            _registration = ThreadPool.RegisterWaitForSingleObject(
                _takeoverSignal, (_, _) => TakeoverRequested?.Invoke(this, EventArgs.Empty), null, -1, false);
        }
        return _owned;
    }

    public void Dispose()
    {
        if (_disposed) return;

        _disposed = true;

        // The wait is unregistered before its handle is disposed, so no callback fires on a
        // closed handle.
        _registration?.Unregister(null);

        // Only the owner may release the mutex; releasing it from a non-owning instance would
        // throw.
        if (_owned)
            _mutex.ReleaseMutex();

        _takeoverSignal.Dispose();
        _mutex.Dispose();
    }
}
