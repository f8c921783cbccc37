using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Zaltavik.App.Interop;
using Zaltavik.Core.Logging;
using Zaltavik.Core.Sharing;

namespace Zaltavik.App.Sharing;

/// <summary>
/// The HTTP host for shared pages.
///
/// This uses <see cref="TcpListener"/> rather than <see cref="System.Net.HttpListener"/>, which needs a
/// pre-registered URL namespace. The requests here are a single GET each, so the HTTP/1.1 handling is done in the
/// server itself; a request carries no body.
///
/// There is one dual-mode listener, bound exclusively on the configured port. A client that connects from outside
/// the local network is refused before any request is read.
/// </summary>
public sealed partial class ShareHttpServer : IDisposable
{
    public const string MermaidAssetPath = "/a/mermaid.min.js";
    public const string LogoAssetPath = "/a/logo.png";

    private const int LogoSize = 48;

    private const int MaxHeaderBytes = 8192;
    private const int MaxConnections = 32;
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

    private readonly SharedPageService _pages;
    private readonly IAppLogger _logger;
    private readonly object _lock = new();
    private readonly SemaphoreSlim _slots = new(MaxConnections, MaxConnections);

    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public ShareHttpServer(SharedPageService pages, IAppLogger logger)
    {
        _pages = pages;
        _logger = logger;
    }

    public bool IsRunning
    {
        get { lock (_lock) return _listener is not null; }
    }

    public void Start(int port)
    {
        lock (_lock)
        {
            // Starting twice is a no-op; to change the port the caller must Stop first.
            if (_listener is not null)
                return;

            // A dual-mode IPv6 socket takes both families on one port, so there is one listener and one bind.
            // If IPv6 is disabled the bind throws and the caller shows the failure.
            var listener = new TcpListener(IPAddress.IPv6Any, port);
            listener.Server.DualMode = true;
            // Exclusive use keeps another process from binding the same port alongside this one.
            listener.Server.ExclusiveAddressUse = true;
            listener.Start(backlog: 16);

            _listener = listener;
            _cts = new CancellationTokenSource();
            _ = AcceptLoopAsync(listener, _cts.Token);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Cancelling ends the accept loop and in-flight requests; the listener is stopped
            // after so a pending accept also throws and exits.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;

            _listener?.Stop();
            _listener = null;
        }
    }

    public void Dispose() => Stop();

    // -------------------------------------------------------------------------------------- accepting

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                // Any accept failure ends the loop; a new Start creates a new loop.
                break;
            }

            // Past the cap, drop the connection rather than queueing it.
            if (!_slots.Wait(0))
            {
                client.Dispose();
                continue;
            }

            _ = Task.Run(async () =>
            {
                try { await HandleAsync(client, token); }
                catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
                {
                    // The peer went away. Nothing to report, there is no response left to write.
                }
                catch (Exception ex)
                {
                    _logger.Error("Sharing request failed.", ex);
                }
                finally
                {
                    client.Dispose();
                    // Released only after the client is disposed, so the slot count matches open
                    // sockets.
                    _slots.Release();
                }
            }, CancellationToken.None);
        }
    }

    private async Task HandleAsync(TcpClient client, CancellationToken serverToken)
    {
        // The peer is checked before reading a byte, so a non-local client gets no response at
        // all.
        if (client.Client.RemoteEndPoint is not IPEndPoint peer
            || !LocalNetworkAddress.IsLocal(peer.Address))
        {
            return;
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(serverToken);
        // One five-second budget covers reading the request and writing the reply, and a server
        // stop cancels it too.
        timeout.CancelAfter(RequestTimeout);

        var stream = client.GetStream();
        var head = await ReadHeadAsync(stream, timeout.Token);
        if (head is null)
            return;

        // The request line must be exactly method, target and version; anything but GET gets 405.
        var requestLine = head.Split("\r\n", 2)[0].Split(' ');
        if (requestLine.Length != 3 || requestLine[0] != "GET")
        {
            await WriteAsync(stream, 405, "text/plain; charset=utf-8", "Method Not Allowed", timeout.Token);
            return;
        }

        // Query and fragment are cut off before matching, so only the bare path is compared.
        var path = requestLine[1].Split('?', '#')[0];

        // The one script the page loads is a fixed asset, so the page never needs an outbound request and the
        // share still works with no internet connection. There is exactly one file and one name here: no root is
        // accepted from a request, and no directory is served, so no path can leave the folder it points at.
        if (path == MermaidAssetPath)
        {
            await WriteAssetAsync(stream, "mermaid", timeout.Token);
            return;
        }

        if (path == LogoAssetPath)
        {
            var png = ApplicationLogo.GetPng(LogoSize);
            if (png is null)
                await WriteAsync(stream, 404, "text/plain; charset=utf-8", "Not Found", timeout.Token);
            else
                await WriteAsync(stream, 200, "image/png", png, timeout.Token, cacheControl: "max-age=3600");
            return;
        }

        var route = RoutePattern().Match(path);
        if (!route.Success)
        {
            // An empty token renders the not-found page, so unknown paths look the same as unknown
            // shares.
            var missing = await _pages.GetAsync(string.Empty, recordOpen: false, timeout.Token);
            await WriteAsync(stream, 404, "text/html; charset=utf-8", missing.Html, timeout.Token);
            return;
        }

        var token = route.Groups["token"].Value;

        // The version check passes no first-visit flag, so polling does not count as a visit.
        if (route.Groups["v"].Success)
        {
            // The version check.
            var version = await _pages.GetVersionAsync(token, timeout.Token);
            await WriteAsync(stream, 200, "text/plain; charset=utf-8", version, timeout.Token);
            return;
        }

        var result = await _pages.GetAsync(token, recordOpen: true, timeout.Token);
        // Any status other than the two named, including not found, becomes 404.
        var statusCode = result.Status switch
        {
            SharedPageStatus.Ok => 200,
            SharedPageStatus.Unavailable => 503,
            _ => 404,
        };
        await WriteAsync(stream, statusCode, "text/html; charset=utf-8", result.Html, timeout.Token);
    }

    /// <summary>
    /// A share URL is <c>/s/</c>, then the token. <c>/s/{token}/v</c> is the version check.
    /// The token alphabet is base64url, so neither <c>..</c> nor <c>/</c> can ever appear inside it.
    /// </summary>
    [GeneratedRegex("^/s/(?<token>[A-Za-z0-9_-]{20,64})(?<v>/v)?$")]
    private static partial Regex RoutePattern();

    private static async Task<string?> ReadHeadAsync(NetworkStream stream, CancellationToken token)
    {
        var buffer = new byte[MaxHeaderBytes];
        var length = 0;

        // Reads until the blank line that ends the headers; a request with no blank line within
        // 8192 bytes is dropped.
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), token);
            // The peer closed before finishing the headers.
            if (read == 0)
                return null;

            length += read;
            if (buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8) >= 0)
                return Encoding.ASCII.GetString(buffer, 0, length);
        }

        // Headers larger than this are not a page view.
        return null;
    }

    /// <summary>
    /// A fixed file under the app's own <c>Assets</c> folder. Not a web root: the file is read by an exact path
    /// that this class built, never by resolving anything a request supplied.
    /// </summary>
    private async Task WriteAssetAsync(NetworkStream stream, string folder, CancellationToken token)
    {
        // The folder argument is a constant from this class, so the path always resolves to the
        // mermaid file under Assets.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", folder, folder + ".min.js");
        if (!File.Exists(path))
        {
            await WriteAsync(stream, 404, "text/plain; charset=utf-8", "Not Found", token);
            return;
        }

        var bytes = await File.ReadAllBytesAsync(path, token);
        await WriteAsync(stream, 200, "text/javascript; charset=utf-8", bytes, token, cacheControl: "max-age=3600");
    }

    private static Task WriteAsync(NetworkStream stream, int status, string contentType, string body, CancellationToken token) =>
        WriteAsync(stream, status, contentType, Encoding.UTF8.GetBytes(body), token);

    private static async Task WriteAsync(NetworkStream stream, int status, string contentType, byte[] bytes,
        CancellationToken token, string cacheControl = "no-store")
    {
        var reason = status switch
        {
            200 => "OK", 404 => "Not Found", 405 => "Method Not Allowed", _ => "Service Unavailable",
        };

        // The page contains note content and must not be cached by a proxy.
        var header =
            $"HTTP/1.1 {status} {reason}\r\n" +
            $"Content-Type: {contentType}\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n" +
            $"Cache-Control: {cacheControl}\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\n" +
            "X-Frame-Options: DENY\r\nCross-Origin-Resource-Policy: same-origin\r\n" +
            "Content-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; script-src 'self' 'unsafe-inline'; img-src https: http: data:; connect-src 'self'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'\r\n\r\n";

        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), token);
        await stream.WriteAsync(bytes, token);
        await stream.FlushAsync(token);
    }
}
