using Markdig;
using Markdig.Extensions.AutoIdentifiers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Zaltavik.Core.Markdown;

/// <summary>
/// Resolves the self-contained markdown fragment to hand the assistant for "the
/// markdown block I am editing" — the paragraph / list / heading / table / code
/// fence at the caret — with the document's link-reference definitions appended,
/// so the fragment round-trips standalone. Without them a block with a
/// link/image reference (<c>[text][ref]</c> + <c>[ref]: url</c>) travels without its
/// target. A non-empty selection is itself the block, verbatim; an empty or
/// whitespace-only document yields <c>null</c>.
/// </summary>
public static class MarkdownBlockLocator
{
  private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
    .UseAdvancedExtensions()
    .DisableHtml()
    .Build();

  /// <param name="caret">The caret position (UTF-16 offset), clamped into the document.</param>
  public static string? Find(string? markdown, int caret, int selectionLength = 0)
  {
    if (string.IsNullOrWhiteSpace(markdown))
    {
      return null;
    }

    // An out-of-range caret (e.g. -1) is clamped into the document rather than
    // throwing on a negative index.
    caret = Math.Clamp(caret, 0, markdown.Length);
    // The selection cannot run past the end of the document, so the slice below stays in range;
    // after a caret at Length it is always zero.
    selectionLength = Math.Clamp(selectionLength, 0, markdown.Length - caret);

    if (selectionLength > 0)
    {
      // A selection, by definition, is the exact fragment the user meant — return it
      // verbatim; a block re-derived from a span that neither side of this boundary
      // starts/ends in would come out incoherent.
      var selected = markdown[caret..(caret + selectionLength)];
      return string.IsNullOrWhiteSpace(selected) ? null : selected;
    }

    var document = Markdig.Markdown.Parse(markdown, Pipeline);
    // Reference definitions are left out here so that a caret on a definition resolves to real
    // content, not to the definition group.
    var blocks = document.Where(b => b is not LinkReferenceDefinitionGroup).ToList();
    if (blocks.Count == 0)
    {
      return null;
    }

    // The span end is inclusive, so End + 1 lets a caret just after a block's last character still
    // select it. A caret in a gap takes the nearest block before it, and one before every block
    // takes the first.
    var block = blocks.FirstOrDefault(b => caret >= b.Span.Start && caret <= b.Span.End + 1)
                ?? blocks.LastOrDefault(b => b.Span.End < caret)
                ?? blocks[0];

    // Span.End is inclusive, so the slice is Start..End+1; trailing newlines are trimmed so that
    // the separator appended below is exactly one blank line.
    var content = markdown[block.Span.Start..(block.Span.End + 1)].TrimEnd();

    // Reference definitions are file-global (`markdown`, not a per-block slice), in
    // source order — which is what `document`'s walk gives us.
    var usedLabels = document
        .Where(b => b is LinkReferenceDefinitionGroup)
        .SelectMany(g => ((ContainerBlock)g).OfType<LinkReferenceDefinition>())
        .Select(d => markdown[d.Span.Start..(d.Span.End + 1)])
        .ToList();

    // Every definition in the document is appended, in source order, whether or not the block uses
    // it.
    return usedLabels.Count == 0
        ? content
        : content + "\n\n" + string.Join("\n", usedLabels);
  }
}
