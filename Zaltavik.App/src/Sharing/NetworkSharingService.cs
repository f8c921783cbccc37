using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Zaltavik.App.Interop;
using Zaltavik.Core.Logging;
using Zaltavik.Core.Models;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Sharing;

namespace Zaltavik.App.Sharing;

/// <summary>
/// Decides whether the sharing server is allowed to run, and owns it.
///
/// It must be a local private network right now, network sharing must be on, there must be an active workspace,
/// and there must be a share to serve. These are checked again whenever they may become false, not only when a
/// share is first created. The server therefore stops when the network changes, when the last share is removed,
/// and when sharing is turned off.
/// </summary>
public sealed class NetworkSharingService : IDisposable
{
    private readonly ShareLinkStore _links;
    private readonly ShareHttpServer _server;
    private readonly INetworkProfile _network;
    private readonly IAppLogger _logger;
    private readonly object _lock = new();

    private AppSettings _settings = new();
    private bool _watchingNetwork;
    private int _runningPort;
    private ShareServerStatus _status = ShareServerStatus.Off;
    private string _statusDetail = string.Empty;

    public NetworkSharingService(ShareLinkStore links, ShareHttpServer server, INetworkProfile network, IAppLogger logger)
    {
        _links = links;
        _server = server;
        _network = network;
        _logger = logger;
        // Any change to the share set re-runs the policy without probing the network, so adding or
        // removing a share starts or stops the server at once.
        links.Changed += (_, _) =>
        {
            Evaluate(checkNetwork: false);
            Changed?.Invoke(this, EventArgs.Empty);
        };
    }

    /// <summary>Fires when the set of shared notes changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Fires when <see cref="Status"/> or <see cref="StatusDetail"/> changes, for the settings page.</summary>
    public event EventHandler? StatusChanged;

    public ShareLinkStore Store => _links;

    public ShareServerStatus Status => _status;

    public string StatusDetail => _statusDetail;

    public bool IsEnabled
    {
        get { lock (_lock) return _settings.NetworkSharingEnabled; }
    }

    public string? ActiveWorkspace
    {
        get { lock (_lock) return _settings.ActiveWorkspace; }
    }

    // ---------------------------------------------------------------------------------------- lifecycle

    public void Apply(AppSettings settings)
    {
        lock (_lock)
        {
            _settings = settings;
            // Subscribes once, however many times settings are applied; Dispose undoes it.
            if (!_watchingNetwork)
            {
                _watchingNetwork = true;
                _network.Changed += OnNetworkChanged;
            }
        }

        // Runs outside the lock because Evaluate takes the same lock itself.
        Evaluate(checkNetwork: true);
    }

    /// <summary>
    /// A network change always re-checks the private-network condition, even when the server is
    /// already running on the right port.
    /// </summary>
    private void OnNetworkChanged(object? sender, EventArgs e) => Evaluate(checkNetwork: true);

    // ------------------------------------------------------------------------------------------ shares

    /// <summary>The default expiry, for the share menu to offer as its initial choice.</summary>
    public int DefaultExpiryMinutes
    {
        get { lock (_lock) return _settings.NetworkSharingDefaultExpiryMinutes; }
    }

    public ShareLink? FindLink(string notePath, NoteArea area = NoteArea.Snippets)
    {
        var workspace = ActiveWorkspace;
        return workspace is null ? null : _links.FindForNote(workspace, notePath, area);
    }

    public bool IsShared(string notePath, NoteArea area = NoteArea.Snippets) =>
        ActiveWorkspace is { } workspace && _links.FindForNote(workspace, notePath, area) is not null;

    /// <summary>
    /// Shares a note. The lifetime comes from the caller; otherwise, a new share takes the configured default.
    /// <para>
    /// The destination workspace is captured here, from the active workspace at the time of the call.
    /// </para>
    /// </summary>
    public ShareLink Share(string notePath, string? title, TimeSpan? lifetime = null, bool noExpiry = false, string? token = null,
        NoteArea area = NoteArea.Snippets)
    {
        string workspace;
        TimeSpan? expiry;
        lock (_lock)
        {
            // Sharing needs both the setting on and an active workspace; otherwise a share would
            // have no workspace to belong to.
            if (!_settings.NetworkSharingEnabled || _settings.ActiveWorkspace is not { } active)
                throw new InvalidOperationException("Network sharing is off.");

            workspace = active;
            var defaultMinutes = _settings.NetworkSharingDefaultExpiryMinutes;
            // noExpiry wins over everything. A default of zero or less means no expiry, so with a
            // default of 60 and no lifetime given, the share lasts one hour.
            expiry = noExpiry
                ? null
                : lifetime ?? (defaultMinutes > 0 ? TimeSpan.FromMinutes(defaultMinutes) : null);
        }

        return _links.Share(workspace, notePath, title, expiry, token, area);
    }

    public bool SetExpiry(string notePath, TimeSpan? lifetime, NoteArea area = NoteArea.Snippets)
    {
        var link = FindLink(notePath, area);
        return link is not null && _links.SetExpiry(link.Token, lifetime);
    }

    /// <remarks>Revokes only the active workspace's link; the same note saved under another workspace is untouched.</remarks>
    public bool StopSharing(string notePath, NoteArea area = NoteArea.Snippets) =>
        ActiveWorkspace is { } workspace && _links.RevokeForNote(workspace, notePath, area) > 0;

    /// <summary>
    /// Revokes every link of one area under a folder, for the active workspace. Returns how many were revoked.
    /// </summary>
    public int StopSharingUnderFolder(string folderPath, NoteArea area = NoteArea.Snippets) =>
        ActiveWorkspace is { } workspace ? _links.RevokeUnderFolder(workspace, folderPath, area) : 0;

    /// <summary>
    /// The address a share link is copied as. An IP address when that setting is on and one is found; otherwise
    /// the computer name.
    /// </summary>
    public string BuildUrl(string token)
    {
        int port;
        bool useIp;
        lock (_lock)
        {
            port = _settings.NetworkSharingPort;
            useIp = _settings.NetworkSharingUseIpAddress;
        }

        // Falls back to the computer name when the setting is off or no local IPv4 address is
        // found.
        var host = useIp ? LocalIpAddress() : null;
        host ??= Environment.MachineName;
        return $"http://{host}:{port}/s/{token}";
    }

    public void OnExit()
    {
        bool revoke;
        lock (_lock) revoke = _settings.NetworkSharingRevokeOnExit;

        // Revoking happens before Dispose stops the server.
        if (revoke)
            _links.RevokeAll();

        Dispose();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_watchingNetwork)
            {
                _watchingNetwork = false;
                _network.Changed -= OnNetworkChanged;
            }
        }

        // Stopping the server is outside the lock; Stop takes the server's own lock and is a no-op
        // when it is not running.
        _server.Stop();
    }

    // ----------------------------------------------------------------------------------------- policy

    private void Evaluate(bool checkNetwork)
    {
        ShareServerStatus status;
        string detail = string.Empty;

        lock (_lock)
        {
            var port = _settings.NetworkSharingPort;

            // The order of these checks sets which status wins: off, then no shares, then the
            // network. A running server on the same port is kept without re-probing the network
            // unless checkNetwork asks for it.
            if (!_settings.NetworkSharingEnabled)
            {
                _server.Stop();
                status = ShareServerStatus.Off;
            }
            else if (_links.ActiveCount == 0)
            {
                _server.Stop();
                status = ShareServerStatus.Idle;
            }
            else if (_server.IsRunning && _runningPort == port && !checkNetwork)
            {
                status = ShareServerStatus.Running;
                detail = port.ToString();
            }
            else if (!_network.IsPrivateNetworkConnected())
            {
                _server.Stop();
                status = ShareServerStatus.NotPrivateNetwork;
            }
            else if (_server.IsRunning && _runningPort == port)
            {
                status = ShareServerStatus.Running;
                detail = port.ToString();
            }
            else
            {
                // Stops first so a server on an old port is closed before binding the new one.
                _server.Stop();
                (status, detail) = TryStart(port);
            }
        }

        // Raises StatusChanged only when status or detail actually differ, so repeated evaluations
        // stay quiet.
        if (status != _status || detail != _statusDetail)
        {
            _status = status;
            _statusDetail = detail;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private (ShareServerStatus Status, string Detail) TryStart(int port)
    {
        try
        {
            _server.Start(port);
            // Recorded only after a successful start, so a failed start never looks like a running
            // server on this port.
            _runningPort = port;
            return (ShareServerStatus.Running, port.ToString());
        }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.AccessDenied or SocketError.AddressAlreadyInUse)
        {
            // The port is taken or blocked.
            return (ShareServerStatus.PortBusy, port.ToString());
        }
        catch (Exception ex) when (ex is SocketException or ArgumentOutOfRangeException)
        {
            _logger.Error("Starting the sharing server failed.", ex);
            return (ShareServerStatus.Error, ex.Message);
        }
    }

    /// <summary>
    /// The address a link is generated from, for the <see cref="Zaltavik.Core.Settings.AppSettings.NetworkSharingUseIpAddress"/>
    /// setting. A local IPv4 address on an interface that is up, preferring one that has a gateway.
    /// </summary>
    private static string? LocalIpAddress() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .OrderByDescending(n => n.GetIPProperties().GatewayAddresses
                .Any(g => !g.Address.Equals(IPAddress.Any)))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && LocalNetworkAddress.IsLocal(a))
        ?.ToString();
}
