namespace Zaltavik.App;

/// <summary>
/// Keeps the shell down to one instance and lets later launches ask it to
/// show its window instead of starting another copy.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    /// <summary>
    /// Commands a later launch can ask the running instance to carry out.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = ["new-note", "settings", "workspaces"];

    private readonly List<EventWaitHandle> _commandSignals = [];
    private readonly string _name;
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _showSignal;
    private readonly List<RegisteredWaitHandle> _registrations = [];
    private bool _disposed;

    public SingleInstanceGuard(string name)
    {
        _name = name;

        // The "Local\" prefix scopes the name to the current session, so other user sessions each
        // get their own instance.
        _mutex = new Mutex(true, $@"Local\{name}", out var isFirstInstance);
        IsFirstInstance = isFirstInstance;

        // Auto-reset means one Set wakes one wait and then clears, so each request fires the
        // handler once.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\{name}.Show");

        if (IsFirstInstance)
        {
            // Handlers run on thread-pool threads, so subscribers have to marshal onto the UI
            // thread themselves.
            _registrations.Add(ThreadPool.RegisterWaitForSingleObject(
                _showSignal, (_, _) => ShowRequested?.Invoke(this, EventArgs.Empty), null, -1, false));

            foreach (var command in Commands)
            {
                // Only the first instance keeps these handles open; a later launch opens one
                // briefly by name just to set it.
                var signal = CommandSignal(command);
                _commandSignals.Add(signal);
                _registrations.Add(ThreadPool.RegisterWaitForSingleObject(
                    signal, (_, _) => CommandRequested?.Invoke(this, command), null, -1, false));
            }
        }
    }

    public bool IsFirstInstance { get; }

    public event EventHandler? ShowRequested;

    /// <summary>Raised when a later launch asked for one of <see cref="Commands"/>.</summary>
    public event EventHandler<string>? CommandRequested;

    public void SignalFirstInstance() => _showSignal.Set();

    /// <summary>Asks the first instance to run <paramref name="command"/>, or just to show itself.</summary>
    public void SignalFirstInstance(string command)
    {
        // An unknown command falls back to a plain show request rather than failing.
        if (!Commands.Contains(command))
        {
            SignalFirstInstance();
            return;
        }

        using var signal = CommandSignal(command);
        signal.Set();
    }

    private EventWaitHandle CommandSignal(string command) =>
        new(false, EventResetMode.AutoReset, $@"Local\{_name}.Command.{command}");

    public void Dispose()
    {
        if (_disposed) return;

        _disposed = true;

        // Waits are unregistered before their handles are disposed, so no callback fires on a
        // closed handle.
        foreach (var registration in _registrations)
            registration.Unregister(null);

        foreach (var signal in _commandSignals)
            signal.Dispose();

        // Only the owner may release the mutex; releasing it from a non-owning instance would
        // throw.
        if (IsFirstInstance)
            _mutex.ReleaseMutex();

        _showSignal.Dispose();
        _mutex.Dispose();
    }
}
