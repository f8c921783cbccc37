using System.IO;
using System.Net;
using System.Text;
using Markdig;
using Markdig.Extensions.AutoIdentifiers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Zaltavik.Core.Markdown;

/// <summary>
/// Renders Markdown to preview HTML with Markdig's parser and its CommonMark HTML renderer —
/// fenced-code highlighting is a host-supplied seam; the document chrome (CSS, the
/// interactive-checkbox script that posts toggles back to the host) is this
/// type's. Deterministic string in / string out, so the whole preview contract is testable
/// without a WebView. "Rendering != editing": the source Markdown is never mutated.
/// </summary>
public sealed class MarkdownHtmlRenderer
{
  /// <summary>The CSS shared by the standalone /preview page and the in-app preview pane.</summary>
  internal const string Css = """
      body { font-family: 'Segoe UI', Arial, sans-serif; font-size: 14px; line-height: 1.5; color: #222; margin: 12px 16px; }
      h1, h2, h3 { font-weight: 600; margin: 1em 0 .4em; } h1 { font-size: 1.6em; border-bottom: 1px solid #ddd; padding-bottom: .2em; }
      h2 { font-size: 1.35em; } h3 { font-size: 1.15em; }
      pre { background: #f6f8fa; border: 1px solid #e1e4e8; padding: 8px 10px; overflow: auto; }
      pre.mermaid { background: transparent; border: 0; text-align: center; font-family: 'Segoe UI', Arial, sans-serif; }
      pre, code { font-family: Consolas, 'Courier New', monospace; font-size: 13px; }
      code { background: #f0f0f0; padding: 1px 4px; } pre code { background: transparent; padding: 0; }
      blockquote { margin: .6em 0; padding: 0 12px; color: #555; border-left: 4px solid #ddd; }
      table { border-collapse: collapse; margin: .6em 0; } th, td { border: 1px solid #ccc; padding: 4px 10px; }
      th { background: #f0f0f0; } a { color: #0b61c4; } img { max-width: 100%; } hr { border: 0; border-top: 1px solid #ddd; }
      """;

  // A dark-palette override appended after Css: flipped text/surface/border pair, the
  // almost-black code-block background, a lifted-grey inline-code, and a light link.
  // Lives beside Css because both define the page body.
  internal const string DarkCss = """
      body { color: #e6e6e6; background: #1e1e1e; }
      h1 { border-bottom-color: #444; }
      pre { background: #2a2a2a; border-color: #444; }
      code { background: #333; }
      blockquote { color: #aaa; border-left-color: #555; }
      th, td { border-color: #555; } th { background: #333; }
      a { color: #6cb2ff; } hr { border-top-color: #444; }
      """;

  private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
      .UseAdvancedExtensions()
      // Raw HTML is disabled entirely — no HTML block/inline parsing, so a bad
      // actor's <script> can't even reach this renderer, let alone a WebView.
      .DisableHtml()
      .Build();

  private readonly CodeHighlighter? _highlighter;

  public MarkdownHtmlRenderer(CodeHighlighter? highlighter = null) => _highlighter = highlighter;

  /// <summary>Highlighter callback; non-null return is emitted as the &lt;code&gt; body verbatim
  /// (callers are responsible for escaping / sanitizing), null falls through to plain
  /// HTML-encoded source text.</summary>
  public delegate string? CodeHighlighter(string language, string code);

  public const string TaskMessagePrefix = "task:";
  private const string TaskScript =
      "<script>function t(i){window.chrome.webview.postMessage('task:'+i);}</script>";
  private const string MermaidMarker = "<pre class=\"mermaid\">";

  /// <param name="noteLinkRewriter">Rewrites a relative `.md`/`.enc` link destination for
  /// the preview; returning a null Url makes the link inert (href "#", class "inert").</param>
  public string RenderBody(string markdown, Func<string, NoteLinkRewrite>? noteLinkRewriter = null)
  {
    var document = Markdig.Markdown.Parse(markdown, Pipeline);
    NeutralizeUnsafeLinks(document);
    if (noteLinkRewriter is not null)
    {
      RewriteNoteLinks(document, noteLinkRewriter);
    }

    using var writer = new StringWriter();
    var renderer = new HtmlRenderer(writer);
    Pipeline.Setup(renderer);
    renderer.ObjectRenderers.Replace<CodeBlockRenderer>(new HighlightingCodeBlockRenderer(_highlighter));
    renderer.Render(document);
    return writer.ToString();
  }

  /// <summary>Markdig's link plumbing resolves a resolvable label to its definition's
  /// destination at parse time, so a `javascript:`/`data:` label-link in the source
  /// reaches the renderer as a plain absolute URL. Scheme allow-list (empty or `#`
  /// fragment first, then http/https/mailto, then a relative note link, anything else
  /// replaced with `#`) rather than a deny-list, so a new scheme defaults
  /// to neutralized.</summary>
  private static void NeutralizeUnsafeLinks(MarkdownDocument document)
  {
    // This runs before the note-link rewrite, so the rewriter only ever sees destinations that
    // already passed the allow-list.
    foreach (var link in document.Descendants<LinkInline>())
    {
      if (!IsSafeUrl(link.Url))
      {
        // Only the destination is replaced; the link text and the anchor still render.
        link.Url = "#";
      }
    }

    foreach (var autolink in document.Descendants<AutolinkInline>())
    {
      if (!IsSafeUrl(autolink.IsEmail ? "mailto:" + autolink.Url : autolink.Url))
      {
        autolink.Url = "#";
      }
    }
  }

  private static void RewriteNoteLinks(MarkdownDocument document, Func<string, NoteLinkRewrite> rewriter)
  {
    // The list is materialised first because the loop mutates links, clearing and appending
    // children, while the tree is being walked.
    foreach (var link in document.Descendants<LinkInline>().ToList())
    {
      if (link.IsImage)
      {
        continue;
      }

      var destination = link.Url;
      if (destination is null || !IsRelativeNoteLink(destination))
      {
        continue;
      }

      var rewrite = rewriter(destination);
      // The title is dropped so the source title does not appear on a rewritten link.
      link.Title = null;
      link.Url = rewrite.Url ?? "#";
      if (rewrite.Url is null)
      {
        // A null Url gives an anchor with href "#" and class "inert", so the preview can tell it
        // apart from a neutralised link.
        link.GetAttributes().AddClass("inert");
      }

      if (rewrite.Label is not null)
      {
        // The label replaces all of the link's children, so any formatting the author put in the
        // link text is lost.
        link.Clear();
        link.AppendChild(new LiteralInline(rewrite.Label));
      }
    }
  }

  /// <summary>
  /// A string that is not absolute falls through to the note-link test. For example, "notes/a.md"
  /// passes, while "a.txt" and "javascript:x" become "#".
  /// </summary>
  private static bool IsSafeUrl(string? url) =>
      string.IsNullOrEmpty(url) || url[0] == '#'
      || (Uri.TryCreate(url, UriKind.Absolute, out var uri)
          ? uri.Scheme is "http" or "https" or "mailto"
          : IsRelativeNoteLink(url));

  /// <summary>A relative link to a `.md` or `.enc` note. Fragment/query stripped before
  /// the check so `page.md#section` still counts.</summary>
  private static bool IsRelativeNoteLink(string url)
  {
    // Split always returns at least one element, so [0] is safe even for "#x", which yields an
    // empty path that fails the extension test.
    var pathPart = url.Split('#', '?')[0];
    return (pathPart.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
            || pathPart.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
        && !pathPart.Contains(':')
        && !pathPart.StartsWith('/')
        && !pathPart.StartsWith('\\');
  }

  /// <summary>The delegate's full result, or (null, ...) for an inert link: <c>Url</c>
  /// null renders an inert anchor (class "inert", href "#"); <c>Label</c>, when non-null,
  /// replaces the anchor's own children (a markdown-text label) and takes precedence over
  /// the link's source text — null keeps whatever the author wrote.</summary>
  public readonly record struct NoteLinkRewrite(string? Url, string? Label = null);

  /// <summary>Renders code blocks itself: a `mermaid`-tagged block is emitted as
  /// `<pre class="mermaid">` for mermaid.js in the WebView hosts,
  /// everything else takes the optional highlighter's output or plain
  /// HTML-encoded source.</summary>
  private sealed class HighlightingCodeBlockRenderer : HtmlObjectRenderer<CodeBlock>
  {
    private readonly CodeHighlighter? _highlighter;

    public HighlightingCodeBlockRenderer(CodeHighlighter? highlighter) => _highlighter = highlighter;

    protected override void Write(HtmlRenderer renderer, CodeBlock block)
    {
      var content = block.Lines.ToString();
      // Only the first word of the info string counts as the language, so "python title=x" gives
      // "python". An indented block has no Info and gives an empty language.
      var language = (block as FencedCodeBlock)?.Info?.Trim().Split([' ', '\t'])[0] ?? string.Empty;
      if (language.Equals("mermaid", StringComparison.OrdinalIgnoreCase))
      {
        // Mermaid source is HTML-encoded but not highlighted. The marker string must match
        // MermaidMarker exactly, because pages detect diagrams by that substring.
        renderer.Write(MermaidMarker).Write(WebUtility.HtmlEncode(content)).Write("</pre>\n");
        return;
      }

      // The highlighter is never asked about blocks with no language; its non-null output is
      // written unencoded.
      var highlighted = language.Length > 0 ? _highlighter?.Invoke(language, content) : null;
      renderer.Write("<pre><code>").Write(highlighted ?? WebUtility.HtmlEncode(content)).Write("</code></pre>\n");
    }
  }

  public string RenderPage(
      string markdown,
      bool dark = false,
      bool interactiveTasks = false,
      string? mermaidScriptUrl = null)
  {
    var body = RenderBody(markdown);
    // Scripts are added only when a URL is given and a mermaid block was actually rendered, which
    // avoids loading the script for ordinary notes.
    var usesMermaid = mermaidScriptUrl is not null && body.Contains(MermaidMarker, StringComparison.Ordinal);
    return $"""<!DOCTYPE html><html><head><meta charset="utf-8"><style>{Css + (dark ? DarkCss : string.Empty)}</style></head><body>{(interactiveTasks ? MakeTasksInteractive(body) + TaskScript : body)}{(usesMermaid ? MermaidScripts(mermaidScriptUrl!, dark) : string.Empty)}</body></html>""";
  }

  private static string MermaidScripts(string scriptUrl, bool dark) =>
      MermaidScripts(scriptUrl, dark ? "'dark'" : "'default'");

  /// <summary>
  /// themeExpression is inserted into script unencoded, so it must already be a JavaScript
  /// expression such as 'dark'.
  /// </summary>
  private static string MermaidScripts(string scriptUrl, string themeExpression) =>
      $$"""<script src="{{WebUtility.HtmlEncode(scriptUrl)}}"></script><script>mermaid.initialize({startOnLoad:true,securityLevel:'strict',theme:{{themeExpression}}});</script>""";

  /// <summary>The preview's own diagram-script recipe — given already-rendered body HTML
  /// (from <see cref="RenderBody"/>, with any host-side rewrite already applied), returns the same
  /// <c>&lt;script&gt;</c> pair <see cref="RenderPage"/> appends for a mermaid document.</summary>
  public static string DiagramScripts(string bodyHtml, string mermaidScriptUrl, string mermaidThemeExpression) =>
      mermaidScriptUrl is null || !bodyHtml.Contains(MermaidMarker, StringComparison.Ordinal)
      ? string.Empty
      : MermaidScripts(mermaidScriptUrl, mermaidThemeExpression);

  /// <summary>Renders the disabled task-list checkboxes as clickable ones whose click posts a
  /// "<c>task:</c>"+index message (the Nth checkbox in the document) to the host.</summary>
  private static string MakeTasksInteractive(string html)
  {
    // This relies on the exact attribute order Markdig writes for task checkboxes; if it changed,
    // the split finds nothing and the checkboxes stay disabled.
    var parts = html.Split("<input disabled=\"disabled\" type=\"checkbox\"", StringSplitOptions.None);
    var result = new StringBuilder(parts[0]);
    for (var i = 1; i < parts.Length; i++)
    {
      // Index i-1 counts checkboxes in document order from 0. With three tasks, the second posts
      // "task:1", which matches TaskMessagePrefix.
      result.Append($"<input type=\"checkbox\" style=\"cursor:pointer\" onclick=\"t({i - 1})\"").Append(parts[i]);
    }

    return result.ToString();
  }
}
