/*
 * Builds a heading outline from a Markdig parse: Parse walks every HeadingBlock in document order
 * and records its sequence number, level, flattened text, line and start offset, with TextOf
 * reducing the heading's inlines to plain text.
 */
using System.Text;
using Markdig;
using Markdig.Renderers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Zaltavik.Core.Markdown;

public readonly record struct OutlineHeading(int Index, int Level, string Text, int Line, int Offset);

/// <summary>
/// Headings from the document's real parse tree — ATX and setext — with plain text
/// recovered from inline formatting. Pure string in / records out.
/// </summary>
public static class MarkdownOutline
{
  private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
      .UseAdvancedExtensions()
      .DisableHtml()
      .Build();

  public static IReadOnlyList<OutlineHeading> Parse(string? markdown)
  {
    if (string.IsNullOrWhiteSpace(markdown))
    {
      return [];
    }

    var document = Markdig.Markdown.Parse(markdown, Pipeline);
    var headings = new List<OutlineHeading>();
    foreach (var heading in document.Descendants<HeadingBlock>())
    {
      // headings.Count is read before the Add, so Index runs 0, 1, 2… in source order.
      headings.Add(new OutlineHeading(headings.Count, heading.Level, TextOf(heading), heading.Line, heading.Span.Start));
    }

    return headings;
  }

  private static string TextOf(HeadingBlock heading)
  {
    var text = new StringBuilder();
    if (heading.Inline is not null)
    {
      // Descendants reaches literals nested inside emphasis or links, so "## A *b* `c`" yields "A
      // b c"; inline kinds not matched below add nothing.
      foreach (var inline in heading.Inline.Descendants())
      {
        switch (inline)
        {
          case LiteralInline literal:
            text.Append(literal.Content.ToString());
            break;
          case CodeInline code:
            text.Append(code.Content);
            break;
          case LineBreakInline:
            text.Append(' ');
            break;
        }
      }
    }

    // Trim removes the leading and trailing spaces that literals or line breaks leave.
    return text.ToString().Trim();
  }
}
