// Renders notes for public sharing: re-reads the live file, shows copyable fields
// (secrets hidden), renders Markdown with placeholders visible and copy buttons,
// and self-polls to a stopped page when the link dies.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Markdown;
using Zaltavik.Core.Markdown.Editing;
using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;

namespace Zaltavik.Core.Sharing;

/// <summary>
/// Html is filled for every status, since message pages are full documents too. Version is set only
/// for Ok; the polling script compares it to detect edits.
/// </summary>
public sealed record SharedPageResult(SharedPageStatus Status, string? Html, string? Version);

public sealed partial class SharedPageService
{
    private readonly ShareLinkStore _links;
    /// <summary>
    /// One repository per note area. The link's Area picks the entry, and that lookup can miss.
    /// </summary>
    private readonly IReadOnlyDictionary<NoteArea, INoteRepository> _repositories;
    /// <summary>
    /// Called on every request, so switching or closing the workspace affects existing links
    /// immediately, without touching the store.
    /// </summary>
    private readonly Func<string?> _activeWorkspace;
    private readonly MarkdownHtmlRenderer _renderer;
    private readonly TimeProvider _time;

    /// <summary>
    /// Passed through to MarkdownHtmlRenderer.DiagramScripts when the note body is rendered.
    /// </summary>
    private readonly string? _mermaidScriptUrl;
    public SharedPageService(ShareLinkStore links, INoteRepository repository, Func<string?> activeWorkspace,
        MarkdownHtmlRenderer.CodeHighlighter? highlighter = null, TimeProvider? time = null,
        string? mermaidScriptUrl = null, string? logoUrl = null, IReadOnlyDictionary<NoteArea, INoteRepository>? otherRepositories = null)
    {
        // Copies the optional map and then always sets Snippets to the main repository,
        // overwriting any Snippets entry that otherRepositories carried.
        _repositories = new Dictionary<NoteArea, INoteRepository>(otherRepositories ?? new Dictionary<NoteArea, INoteRepository>())
        { [NoteArea.Snippets] = repository };
        _logoUrl = logoUrl;
        _links = links;
        _activeWorkspace = activeWorkspace;
        _renderer = new MarkdownHtmlRenderer(highlighter);
        _time = time ?? TimeProvider.System;
        _mermaidScriptUrl = mermaidScriptUrl;
    }

    // Tiny head script: apply the saved/system theme before paint (no flash).
    private const string ThemeScript = "(function(){var t=null;try{t=localStorage.getItem('zaltavik-theme');}catch(e){}if(t!=='dark'&&t!=='light'){t=matchMedia('(prefers-color-scheme: dark)').matches?'dark':'light';}document.documentElement.dataset.theme=t;document.documentElement.style.colorScheme=t;document.getElementById('dk').media=t==='dark'?'all':'not all';})();";
    // Body script: hook up the switch (checked = dark) and reload diagrams in the new theme.
    private const string SwitchScript = "(function(){var s=document.getElementById('themeSwitch');s.checked=document.documentElement.dataset.theme==='dark';s.addEventListener('change',function(){var t=s.checked?'dark':'light';try{localStorage.setItem('zaltavik-theme',t);}catch(e){}document.documentElement.dataset.theme=t;document.documentElement.style.colorScheme=t;document.getElementById('dk').media=s.checked?'all':'not all';if(document.querySelector('.mermaid'))location.reload();});})();";
    // Base Markdown styles, light and dark.
    private const string BaseCss = "body { font-family: 'Segoe UI', Arial, sans-serif; font-size: 14px; line-height: 1.5; color: #222; margin: 12px 16px; }\r\nh1, h2, h3 { font-weight: 600; margin: 1em 0 .4em; } h1 { font-size: 1.6em; border-bottom: 1px solid #ddd; padding-bottom: .2em; }\r\nh2 { font-size: 1.35em; } h3 { font-size: 1.15em; }\r\npre { background: #f6f8fa; border: 1px solid #e1e4e8; padding: 8px 10px; overflow: auto; }\r\npre.mermaid { background: transparent; border: 0; text-align: center; font-family: 'Segoe UI', Arial, sans-serif; }\r\npre, code { font-family: Consolas, 'Courier New', monospace; font-size: 13px; }\r\ncode { background: #f0f0f0; padding: 1px 4px; } pre code { background: transparent; padding: 0; }\r\nblockquote { margin: .6em 0; padding: 0 12px; color: #555; border-left: 4px solid #ddd; }\r\ntable { border-collapse: collapse; margin: .6em 0; } th, td { border: 1px solid #ccc; padding: 4px 10px; }\r\nth { background: #f0f0f0; } a { color: #0b61c4; } img { max-width: 100%; } hr { border: 0; border-top: 1px solid #ddd; }";
    /// <summary>
    /// Goes into the style element with id "dk", which starts as media="not all". It only applies
    /// once ThemeScript or SwitchScript flips that media to "all".
    /// </summary>
    private const string BaseDarkCss = "body { color: #e6e6e6; background: #1e1e1e; }\r\nh1 { border-bottom-color: #444; }\r\npre { background: #2a2a2a; border-color: #444; }\r\ncode { background: #333; }\r\nblockquote { color: #aaa; border-left-color: #555; }\r\nth, td { border-color: #555; } th { background: #333; }\r\na { color: #6cb2ff; } hr { border-top-color: #444; }";
    // Page chrome: light theme (base) and dark theme (enabled by the theme scripts).
    private const string PageCss = ".top { display: flex; align-items: center; justify-content: space-between; margin: -12px -16px 10px; padding: 10px 20px; background: #f3f3f3; border-bottom: 1px solid #ddd; }\r\n.brand { display: flex; align-items: center; gap: 8px; font-weight: 600; font-size: 16px; }\r\n.logo { width: 24px; height: 24px; border-radius: 5px; }\r\n.sw { display: flex; align-items: center; gap: 6px; cursor: pointer; font-size: 14px; user-select: none; }\r\n.sw input { position: absolute; opacity: 0; width: 0; height: 0; }\r\n.track { width: 36px; height: 20px; border-radius: 10px; background: #aaa; position: relative; transition: background .2s; }\r\n.track::after { content: ''; position: absolute; top: 2px; left: 2px; width: 16px; height: 16px; border-radius: 50%; background: #fff; transition: left .2s; }\r\n.sw input:checked + .track { background: #0b61c4; } .sw input:checked + .track::after { left: 18px; }\r\n.sw input:focus-visible + .track { outline: 2px solid #0b61c4; outline-offset: 2px; }\r\nmain { max-width: 960px; margin: 0 auto; padding: 8px 8px 48px; }\r\nheader h1 { margin-top: .4em; }\r\n.meta { display: flex; flex-wrap: wrap; gap: 8px 14px; align-items: center; color: #666; font-size: 12.5px; margin-bottom: 14px; }\r\n.live { color: #0a7d32; font-weight: 600; } .live::before { content: ''; display: inline-block; width: 8px; height: 8px; border-radius: 50%; background: currentColor; margin-right: 5px; }\r\n.live.off { color: #999; }\r\n.tag { background: #e8f0fe; color: #1a4fa0; border-radius: 10px; padding: 1px 9px; }\r\n.blk { position: relative; } .blk .cp { position: absolute; top: 6px; right: 6px; }\r\n.cp { font: inherit; font-size: 12px; padding: 2px 10px; border: 1px solid #bbb; border-radius: 4px; background: #fff; color: #222; cursor: pointer; }\r\n.cp:hover { background: #eef; }\r\ntable.fields { width: 100%; } table.fields th { text-align: left; width: 1%; white-space: nowrap; } table.fields td.v { word-break: break-word; }\r\ntable.fields td:last-child { width: 1%; border-left: 0; }\r\nmark.ph { background: #ffe58a; color: #222; border-radius: 3px; padding: 0 2px; }\r\na.inert { color: inherit; text-decoration: none; cursor: default; }\r\n.msg { text-align: center; margin-top: 18vh; font-size: 18px; color: #555; }";
    /// <summary>
    /// Appended after BaseDarkCss in the same "dk" style element, so these page-chrome rules switch
    /// on and off together with the Markdown dark rules.
    /// </summary>
    private const string PageDarkCss = ".top { background: #2b2b2b; border-bottom-color: #444; } .track { background: #666; }\r\n.meta { color: #aaa; } .live { color: #5fd07f; } .live.off { color: #888; }\r\n.tag { background: #26374f; color: #9cc3ff; }\r\n.cp { background: #333; color: #e6e6e6; border-color: #666; } .cp:hover { background: #444; }\r\nmark.ph { background: #6b5a14; color: #fff; }\r\npre { background: #f6f8fa; color: #222; border-color: #ccc; } pre code { background: transparent; color: inherit; }\r\n.msg { color: #bbb; }";

    /// <summary>
    /// Checks run in a fixed order: active link, matching workspace, known area, loadable file.
    /// Only a file that loads as null revokes the link. An inactive workspace or a read error
    /// yields Unavailable and keeps the link, so the page can recover on a later poll.
    /// </summary>
    public async Task<SharedPageResult> GetAsync(string token, bool recordOpen, CancellationToken cancellationToken = default)
    {
        // A null result means the token is unknown or inactive, and the visitor gets the stopped
        // page.
        var link = _links.FindActive(token);
        if (link is null)
            return Message(SharedPageStatus.Stopped, "share.stopped");

        var workspace = _activeWorkspace();
        // Workspace names compare case-insensitively. No open workspace counts as a mismatch.
        if (workspace is null || !link.Workspace.Equals(workspace, StringComparison.OrdinalIgnoreCase))
            return Message(SharedPageStatus.Unavailable, "share.unavailableNow");

        // The link's area picks the repository, so a Vault link serves content
        // from the app's own Vault, not the Snippets folder.
        if (!_repositories.TryGetValue(link.Area, out var repository) || repository is null)
            return Message(SharedPageStatus.Unavailable, "share.unavailableNow");

        Note? note;
        try
        {
            // Reads the file fresh on each call, so the page always reflects the current note
            // content.
            note = await repository.LoadAsync(link.NotePath, cancellationToken);
        }
        catch (Exception exception) when (exception is NoteFormatException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // These exception types count as temporary unavailability. Any other exception
            // propagates to the caller.
            return Message(SharedPageStatus.Unavailable, "share.unavailableNow");
        }

        if (note is null)
        {
            // A null load means the note no longer exists, so the link is revoked permanently and
            // later requests get the stopped page instead of gone.
            _links.Revoke(token);
            return Message(SharedPageStatus.Gone, "share.gone");
        }

        // Version polls pass false, so only real page views update the open time and stored title.
        if (recordOpen)
            _links.MarkOpened(token, note.Title);

        // Passes the link's area along so relative links resolve from the note's own area.
        var (html, version) = Render(note, workspace, link.Area);
        return new SharedPageResult(SharedPageStatus.Ok, html, version);
    }

    public async Task<string> GetVersionAsync(string token, CancellationToken cancellationToken = default)
    {
        var result = await GetAsync(token, recordOpen: false, cancellationToken);
        // Maps non-Ok statuses to "stopped", "unavailable" or "gone", the exact strings the page's
        // poller looks for.
        return result.Status == SharedPageStatus.Ok ? result.Version! : result.Status.ToString().ToLowerInvariant();
    }

    private (string html, string version) Render(Note note, string workspace, NoteArea area)
    {
        var fromPath = note.RelativePath;
        // Each link href in the Markdown goes through RewriteLink, resolved relative to this
        // note's path.
        var body = _renderer.RenderBody(note.Content, href => RewriteLink(fromPath, href, workspace, area));
        // Runs on the finished HTML, so placeholder text gets highlighted without the Markdown
        // renderer knowing about it.
        body = MarkPlaceholders(body);
        // Only code blocks rendered as a bare "<pre><code>" get a copy button. A code element with
        // attributes is left unwrapped.
        body = AddCopyButtons(body);

        var fields = new StringBuilder();
        foreach (var label in NoteFieldText.CopyableFields(note))
        {
            // The field definition decides the type. Secret-typed fields are dropped from the
            // table entirely, not masked.
            var definition = FieldDefinitions.Get(note.Fields, label);
            if (definition.Type == FieldType.Secret)
                continue; // shared pages never reveal secrets

            var value = NoteFieldText.Get(note, label);
            // data-field tells the page script to copy this row's .v cell rather than a code
            // block.
            fields.Append("<tr><th>").Append(WebUtility.HtmlEncode(label))
                .Append("</th><td class=\"v\">").Append(WebUtility.HtmlEncode(value))
                .Append("</td><td><button class=\"cp\" data-field=\"1\">").Append(WebUtility.HtmlEncode(Loc.T("share.copy")))
                .Append("</button></td></tr>");
        }

        var tags = string.Concat(note.Tags.Select(tag => "<span class=\"tag\">" + WebUtility.HtmlEncode(tag) + "</span>"));
        // Prefers the note's own Updated value and falls back to the file write time in local
        // time. "g" gives the short date and time of the current culture. When both are missing,
        // no "changed" span is written.
        var updated = (note.Updated ?? note.FileLastWriteUtc?.ToLocalTime())?.ToString("g");

        var main = new StringBuilder();
        main.Append("<header><h1>").Append(WebUtility.HtmlEncode(note.Title)).Append("</h1><div class=\"meta\">")
            .Append("<span class=\"live\" id=\"live\">").Append(WebUtility.HtmlEncode(Loc.T("share.live"))).Append("</span>");
        if (updated is not null)
            main.Append("<span>").Append(WebUtility.HtmlEncode(Loc.F("share.changed", updated))).Append("</span>");
        main.Append(tags).Append("</div></header>");
        // The fields table is omitted when every field was a secret or there were none.
        if (fields.Length > 0)
            main.Append("<table class=\"fields\">").Append(fields).Append("</table>");
        // The theme argument is a JavaScript expression evaluated in the browser, so diagrams
        // follow the theme active at load. SwitchScript reloads the page on toggle when a .mermaid
        // element exists.
        main.Append("<article>").Append(body).Append("</article>")
            .Append(MarkdownHtmlRenderer.DiagramScripts(body, _mermaidScriptUrl,
                "(document.documentElement.dataset.theme==='dark'?'dark':'default')")); // Mermaid render

        // Version is the first 16 hex characters (8 bytes) of the SHA-256 of the inner main HTML.
        // Any visible change alters it, including the localized texts and the formatted timestamp,
        // while page chrome outside main does not.
        var version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(main.ToString()))).Substring(0, 16);
        // Passing the version makes Wrap include the polling script.
        return (Wrap(note.Title, main.ToString(), version), version);
    }

    // version is emitted only by the note view; the landing/stopped pages have no poller.
    private string Wrap(string title, string main, string? version) =>
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
        "<meta name=\"color-scheme\" content=\"light dark\"><meta name=\"robots\" content=\"noindex\">" +
        "<title>" + WebUtility.HtmlEncode(title) + "</title>" +
        "<style>" + BaseCss + PageCss + "</style>" +
        "<style id=\"dk\" media=\"not all\">" + BaseDarkCss + PageDarkCss + "</style>" +
        "<script>" + ThemeScript + "</script></head><body>" +
        "<div class=\"top\"><span class=\"brand\">" + LogoHtml() + "Zaltavik</span>" +
        "<label class=\"sw\" title=\"" + WebUtility.HtmlEncode(Loc.T("share.darkTheme")) + "\"><span class=\"ico\" aria-hidden=\"true\">&#9728;</span><input type=\"checkbox\" id=\"themeSwitch\" role=\"switch\" aria-label=\"" + WebUtility.HtmlEncode(Loc.T("share.darkTheme")) + "\"><span class=\"track\"></span><span class=\"ico\" aria-hidden=\"true\">&#9790;</span></label></div>" +
        "<main>" + main + "</main>" +
        (version is null ? string.Empty : "<script>" + PageScript(version) + "</script>") +
        "<script>" + SwitchScript + "</script></body></html>";

    // Localized texts go into the script as JSON string literals.
    private static string PageScript(string version)
    {
        var stopped = JsonSerializer.Serialize(Loc.T("share.stopped"));
        var copied = JsonSerializer.Serialize(Loc.T("share.copied"));
        var copyLabel = JsonSerializer.Serialize(Loc.T("share.copy"));
        // The version is hex only, so it can sit inside single quotes unescaped. Copy buttons copy
        // either the field value or the sibling pre text, falling back to a hidden textarea with
        // execCommand when the clipboard API is missing or rejects. Every 3 seconds the script
        // fetches path + "/v". "stopped" or "gone" replaces main with the stopped message. A
        // changed version reloads the page. "unavailable" greys the live badge. Five consecutive
        // fetch failures also stop the page, and any successful response resets that count.
        return "var V='" + version + "',F=0,S=" + stopped + ",C=" + copied + ",K=" + copyLabel + ";" +
            "document.addEventListener('click',function(e){var b=e.target.closest('.cp');if(!b)return;" +
            "var t=b.dataset.field?b.closest('tr').querySelector('.v').innerText:b.parentNode.querySelector('pre').innerText;" +
            "(navigator.clipboard?navigator.clipboard.writeText(t):Promise.reject()).catch(function(){var a=document.createElement('textarea');a.value=t;document.body.appendChild(a);a.select();document.execCommand('copy');a.remove();})" +
            ".then(function(){b.textContent=C;setTimeout(function(){b.textContent=K;},1200);});});" +
            "function stop(){document.querySelector('main').innerHTML='<p class=\"msg\"></p>';document.querySelector('.msg').textContent=S;clearInterval(T);}" +
            "var T=setInterval(function(){fetch(location.pathname.replace(/\\/$/,'')+'/v',{cache:'no-store'}).then(function(r){return r.text();}).then(function(x){F=0;var l=document.getElementById('live');if(l)l.classList.remove('off');if(x==='stopped'||x==='gone')stop();else if(x!==V&&x!=='unavailable')location.reload();else if(x==='unavailable'&&l)l.classList.add('off');}).catch(function(){var l=document.getElementById('live');if(l)l.classList.add('off');if(++F>=5)stop();});},3000);";
    }

    private readonly string? _logoUrl;

    /// <summary>
    /// With no URL configured, the brand shows only the name. The empty alt marks the image as
    /// decorative.
    /// </summary>
    private string LogoHtml() => _logoUrl is null ? string.Empty :
        "<img class=\"logo\" src=\"" + WebUtility.HtmlEncode(_logoUrl) + "\" width=\"24\" height=\"24\" alt=\"\">";

    /// <summary>
    /// The localized message serves as both the page title and its only content. Passing a null
    /// version leaves out the poller.
    /// </summary>
    private SharedPageResult Message(SharedPageStatus status, string key) =>
        new(status, Wrap(Loc.T(key), "<p class=\"msg\">" + WebUtility.HtmlEncode(Loc.T(key)) + "</p>", null), null);

    /// <summary>
    /// Returns one of three rewrites. Unresolvable targets get no href. Vault targets get no href
    /// plus a localized note. Other targets link to "/s/" plus their token only if that note
    /// already has its own share link in the same workspace.
    /// </summary>
    private MarkdownHtmlRenderer.NoteLinkRewrite RewriteLink(string fromPath, string href, string workspace, NoteArea area)
    {
        var resolved = NoteLinkResolver.Resolve(fromPath, area, href);
        if (resolved is null)
            return new MarkdownHtmlRenderer.NoteLinkRewrite(null, null);

        if (resolved.Area == NoteArea.Vault)
            return new MarkdownHtmlRenderer.NoteLinkRewrite(null, Loc.T("share.fromVault"));

        var target = _links.FindForNote(workspace, resolved.Path, resolved.Area);
        return target is null ? new MarkdownHtmlRenderer.NoteLinkRewrite(null, null) : new MarkdownHtmlRenderer.NoteLinkRewrite("/s/" + target.Token, null);
    }

    /// <summary>
    /// Matches "{{name}}" with optional inner spaces. The name starts with a letter or underscore,
    /// then letters, digits, underscores or hyphens. For example "{{ user-id }}" matches, while
    /// "{{1x}}" and "{{}}" do not.
    /// </summary>
    [GeneratedRegex(@"\{\{\s*[\p{L}_][\p{L}\p{N}_\-]*\s*\}\}")]
    private static partial Regex PlaceholderPattern();

    /// <summary>
    /// The capturing group makes Regex.Split keep each tag as its own array element, so the split
    /// pieces can be joined back without loss.
    /// </summary>
    [GeneratedRegex(@"(<[^>]*>)")]
    private static partial Regex TagPattern();

    /// <summary>
    /// Pieces starting with '&lt;' are tags and stay untouched, so placeholders inside attribute
    /// values are never wrapped. Only text between tags gets the mark element.
    /// </summary>
    private static string MarkPlaceholders(string html) =>
        string.Concat(TagPattern().Split(html).Select(part =>
            part.StartsWith('<') ? part : PlaceholderPattern().Replace(part, m => "<mark class=\"ph\">" + m.Value + "</mark>")));

    /// <summary>
    /// The opening and closing replacements must stay paired, since each wrapper div opened by the
    /// first is closed only by the second.
    /// </summary>
    private static string AddCopyButtons(string html) =>
        html.Replace("<pre><code>", "<div class=\"blk\"><button class=\"cp\">" + WebUtility.HtmlEncode(Loc.T("share.copy")) + "</button><pre><code>")
            .Replace("</code></pre>", "</code></pre></div>");
}
