using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Logging;

namespace Zaltavik.App.Views;

/// <summary>
/// Hosts the WebView2 preview control and feeds it the rendered HTML.
/// </summary>
/// <remarks>
/// WebView2 needs a one-time, asynchronous environment + core-process init,
/// and only then can it navigate. We defer that init to the first
/// <see cref="ShowHtml"/> call, so merely opening the app does not spin up
/// the WebView2 core (it spins up only once you actually preview a page).
/// Until then, pre-init requests are buffered and the latest one wins.
/// Only data: and about: navigation is allowed; other navigation is
/// cancelled and opened in the user's browser.
/// </remarks>
internal sealed class PreviewHost
{
    /// <summary>
    /// URL of the Mermaid bundle, served from `Assets/mermaid` through the
    /// folder mapping set up by <see cref="MapFolder"/>.
    /// </summary>
    public const string MermaidScriptUrl = "https://zaltavik-assets.local/mermaid.min.js";
    /// <summary>
    /// Must stay equal to the host part of MermaidScriptUrl, because MapFolder maps this name and
    /// the page loads that URL.
    /// </summary>
    private const string MermaidHost = "zaltavik-assets.local";

    /// <summary>
    /// F10/F11 without modifiers are relayed as 'key:F10'/'key:F11'. Clicks on relative hrefs are
    /// sent as 'link:' plus the raw href. Fragment links and hrefs that have a scheme are left to
    /// normal navigation, where OnNavigationStarting handles them.
    /// </summary>
    private const string WindowKeysScript = "document.addEventListener('keydown',function(e){if(!e.ctrlKey&&!e.altKey&&!e.shiftKey&&(e.key==='F10'||e.key==='F11')){e.preventDefault();window.chrome.webview.postMessage('key:'+e.key);}},true);document.addEventListener('click',function(e){var a=e.target&&e.target.closest?e.target.closest('a[href]'):null;if(!a)return;var h=a.getAttribute('href');if(!h||h.charAt(0)==='#'||/^[a-zA-Z][a-zA-Z0-9+.-]*:/.test(h))return;e.preventDefault();window.chrome.webview.postMessage('link:'+h);},true);";

    /// <summary>Preview's WebMessage payload for the relayed window keys.</summary>
    public const string KeyMessagePrefix = "key:";

    /// <summary>Preview's WebMessage payload for hyperlink intercepts.</summary>
    public const string LinkMessagePrefix = "link:";

    /// <summary>
    /// One WebView2 environment for the app's lifetime, shared across init
    /// attempts and reset when an init fails.
    /// </summary>
    private static Task<CoreWebView2Environment>? _environment;

    private readonly WebView2 _browser;
    private readonly IAppLogger _logger;
    private readonly Action<string>? _onMessage;
    private bool _initStarted;
    private bool _ready;
    private string? _pendingHtml;

    /// <summary>
    /// The currently selected text and its HTML; null when nothing is
    /// selected.
    /// </summary>
    private const string SelectionScript = "(function(){var s=getSelection();if(!s||s.isCollapsed||!s.rangeCount)return null;var d=document.createElement('div');for(var i=0;i<s.rangeCount;i++)d.appendChild(s.getRangeAt(i).cloneContents());return {t:s.toString(),h:d.innerHTML};})()";

    /// <summary>The whole rendered document's text and HTML (minus script tags).</summary>
    private const string AllScript = "(function(){var c=document.body.cloneNode(true);c.querySelectorAll('script').forEach(function(s){s.remove();});return {t:document.body.innerText,h:c.innerHTML};})()";

    /// <param name="onMessage">
    /// Receiver for the messages posted by the preview's scripts (relayed
    /// keys and link clicks); may be null.
    /// </param>
    public PreviewHost(WebView2 browser, IAppLogger logger, Action<string>? onMessage = null)
    {
        _browser = browser;
        _logger = logger;
        _onMessage = onMessage;
    }

    /// <summary>
    /// Arguments are text, HTML and whether to copy as HTML.
    /// </summary>
    public event Action<string, string, bool>? CopyRequested;

    /// <summary>
    /// Maps one `Assets` folder to a virtual host, logging a warning when
    /// the folder is missing.
    /// </summary>
    private void MapFolder(CoreWebView2 core, string host, string folderName, string what)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", folderName);
        if (Directory.Exists(path))
        {
            core.SetVirtualHostNameToFolderMapping(host, path, CoreWebView2HostResourceAccessKind.Allow);
        }
        else
        {
            _logger.Warning($"{folderName} folder not found; {what} will not be drawn.");
        }
    }

    /// <summary>Renders <paramref name="html"/> in the preview, starting WebView2 on first use.</summary>
    public void ShowHtml(string html)
    {
        // Once ready, each call navigates straight away. Before that, only the last html is kept
        // and shown when init finishes.
        if (_ready)
        {
            _browser.NavigateToString(html);
        }
        else
        {
            _pendingHtml = html;
            _ = InitAsync();
        }
    }

    private async Task InitAsync()
    {
        // Re-entry only updates _pendingHtml in ShowHtml; the single running init navigates to
        // whatever html is pending when it completes.
        if (_initStarted)
        {
            return; // already initializing; the latest html is picked up below
        }

        _initStarted = true;
        try
        {
            // The static task is shared by every PreviewHost instance, so all of them use one user
            // data folder and one environment.
            _environment ??= CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Zaltavik", "WebView2"));

            await _browser.EnsureCoreWebView2Async(await _environment);

            var core = _browser.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            // With accelerator keys off, Ctrl+F and F3 no longer reach the browser itself, so the
            // injected scripts handle them instead.
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;

            // Relay F10/F11 and relative link clicks to the host.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(WindowKeysScript);
            // Browser accelerator keys are off,
            // so the app has to supply the find bar itself.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(PreviewFindScript.Build());

            MapFolder(core, MermaidHost, "mermaid", "Mermaid diagrams");

            core.NavigationStarting += OnNavigationStarting;
            // Requests to open a new window go to the external browser instead of a WebView2
            // popup.
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                MainWindow.OpenExternal(e.Uri);
            };
            // Non-string messages make TryGetWebMessageAsString throw in this event handler; the
            // scripts shown post only strings.
            core.WebMessageReceived += (_, e) =>
                _onMessage?.Invoke(e.TryGetWebMessageAsString());
            core.ContextMenuRequested += OnContextMenuRequested;

            // _ready is set only after every handler is attached, so a ShowHtml call can never
            // navigate an unconfigured core.
            _ready = true;
            if (_pendingHtml is { } html)
            {
                _pendingHtml = null;
                _browser.NavigateToString(html);
            }
        }
        catch (Exception ex)
        {
            _initStarted = false; // let the user retry by selecting again
            // Let a retry recreate the environment:
            // a cached `CreateAsync` task would otherwise rethrow this same
            // failure forever.
            _environment = null;
            _logger.Error("Preview could not be started.", ex);
        }
    }

    private async void OnContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        // Handled is set before the first await, so the default menu is suppressed even though the
        // work continues asynchronously under the deferral.
        e.Handled = true; // never the browser's own menu
        var deferral = e.GetDeferral();
        try
        {
            string? text = null;
            string? html = null;
            var raw = await _browser.CoreWebView2.ExecuteScriptAsync(SelectionScript);
            // ExecuteScriptAsync returns JSON; the script's null comes back as the literal "null"
            // when nothing is selected.
            if (raw != "null")
            {
                using var doc = JsonDocument.Parse(raw);
                text = doc.RootElement.GetProperty("t").GetString();
                html = doc.RootElement.GetProperty("h").GetString();
            }

            var hasSelection = !string.IsNullOrEmpty(text);
            var menu = new ContextMenu
            {
                PlacementTarget = _browser,
                Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
            };
            var copyText = new MenuItem
            {
                Header = Loc.T("preview.copySelectionText"),
                IsEnabled = hasSelection,
            };
            // The ! is needed only because the item is disabled when text is empty. html is
            // non-null whenever text is set, since both come from the same object.
            copyText.Click += (_, _) => CopyRequested?.Invoke(text!, html!, false);
            var copyHtml = new MenuItem
            {
                Header = Loc.T("preview.copySelectionHtml"),
                IsEnabled = hasSelection,
            };
            copyHtml.Click += (_, _) => CopyRequested?.Invoke(text!, html!, true);
            menu.Items.Add(copyText);
            menu.Items.Add(copyHtml);
            menu.Items.Add(new Separator());
            var allText = new MenuItem { Header = Loc.T("preview.copyAllText") };
            // async void lambdas are used here; CopyAllAsync catches its own errors, so nothing
            // escapes to the dispatcher.
            allText.Click += async (_, _) => await CopyAllAsync(false);
            var allHtml = new MenuItem { Header = Loc.T("preview.copyAllHtml") };
            allHtml.Click += async (_, _) => await CopyAllAsync(true);
            menu.Items.Add(allText);
            menu.Items.Add(allHtml);
            menu.IsOpen = true;
        }
        catch (Exception ex)
        {
            _logger.Warning($"Preview context menu failed: {ex.Message}");
        }
        finally
        {
            deferral.Complete();
        }
    }

    private async Task CopyAllAsync(bool asHtml)
    {
        try
        {
            var raw = await _browser.CoreWebView2.ExecuteScriptAsync(AllScript);
            using var doc = JsonDocument.Parse(raw);
            var text = doc.RootElement.GetProperty("t").GetString() ?? string.Empty;
            var html = doc.RootElement.GetProperty("h").GetString() ?? string.Empty;
            CopyRequested?.Invoke(text, html, asHtml);
        }
        catch (Exception ex)
        {
            _logger.Warning($"Preview copy all failed: {ex.Message}");
        }
    }

    private static void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Strings that are not absolute URIs, such as the document NavigateToString loads, are let
        // through along with data: and about:. Everything else is cancelled and handed to the
        // external browser.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) ||
            uri.Scheme == "data" || uri.Scheme == "about")
        {
            return;
        }

        e.Cancel = true;
        MainWindow.OpenExternal(e.Uri);
    }
}
