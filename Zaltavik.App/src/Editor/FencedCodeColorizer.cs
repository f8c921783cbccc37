/*
 * Overlays per-language colours on the lines inside complete ``` fences. The whole document is
 * analysed lazily, on the first ColorizeLine after a text change, into a map from 1-based line
 * number to coloured column ranges. Analyze finds each fence pair, HighlightBlock runs that
 * language's highlighter over the block's inner lines only, and ColorizeLine applies the stored
 * ranges to each visual line through Apply.
 */
using System;
using System.Collections.Generic;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;

namespace Zaltavik.App.Editor;

/// <summary>
/// Colours the content of ``` fences like an individually highlighted embedded sample.
/// AvalonEdit's grammar is single-language, so the main definition does not
/// know these blocks exist; this colouriser resolves every fence, finds the language on
/// the opening line through <see cref="EditorHighlighting.ForLanguage"/> and overlays its
/// colours on the registered markdown colours.
/// </summary>
public sealed class FencedCodeColorizer : DocumentColorizingTransformer
{
    private const string Fence = "```";

    private readonly TextEditor _editor;
    private Dictionary<int, List<ColoredPart>>? _partsByLine;

    public FencedCodeColorizer(TextEditor editor)
    {
        _editor = editor;
        editor.Document.TextChanged += (_, _) =>
        {
            // Any edit can open or close a fence far from the changed line, so the whole map is
            // dropped and every line redrawn; the next ColorizeLine rebuilds it.
            _partsByLine = null;
            editor.TextArea.TextView.Redraw();
        };
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        _partsByLine ??= Analyze(_editor.Document);
        if (!_partsByLine.TryGetValue(line.LineNumber, out var parts))
            return;

        var context = CurrentContext;
        foreach (var part in parts)
        {
            var start = line.Offset + part.Start;
            // Clamped to the line's end so a range never reaches the line delimiter; a range that
            // ends up empty is skipped.
            var end = Math.Min(start + part.Length, line.EndOffset);
            if (start >= end)
                continue;

            ChangeLinePart(start, end, element => Apply(element, part.Color, context));
        }
    }

    private static void Apply(VisualLineElement element, HighlightingColor color, ITextRunConstructionContext context)
    {
        var properties = element.TextRunProperties;
        var foreground = color.Foreground?.GetBrush(context);
        if (foreground != null)
            properties.SetForegroundBrush(foreground);
        // The typeface is rebuilt only when the colour sets a style or a weight, and each unset
        // attribute keeps the run's current value.
        if (color.FontStyle == null && color.FontWeight == null)
            return;

        var typeface = properties.Typeface;
        properties.SetTypeface(new System.Windows.Media.Typeface(
            typeface.FontFamily,
            color.FontStyle ?? typeface.Style,
            color.FontWeight ?? typeface.Weight,
            typeface.Stretch));
    }

    private static Dictionary<int, List<ColoredPart>> Analyze(TextDocument document)
    {
        var result = new Dictionary<int, List<ColoredPart>>();

        var line = 1;
        while (line <= document.LineCount)
        {
            var opening = LineText(document, line).TrimStart();
            if (!opening.StartsWith(Fence, StringComparison.Ordinal))
            {
                line++;
                continue;
            }

            // The language is the first word after the fence, e.g. "```sql  extra" gives "sql".
            var language = opening[Fence.Length..].Trim().Split(' ', '\t')[0];
            var firstInnerLine = line + 1;
            var closingLine = firstInnerLine;
            // Only a line that is exactly three backticks, apart from surrounding whitespace,
            // closes the block; "```sql" inside a block does not.
            while (closingLine <= document.LineCount && LineText(document, closingLine).Trim() != Fence)
                closingLine++;

            // An unclosed fence leaves closingLine past the end, and a fence closed on the next
            // line has no inner lines; neither is coloured, nor is a block whose language
            // ForLanguage does not resolve.
            if (closingLine <= document.LineCount && closingLine > firstInnerLine)
            {
                var definition = EditorHighlighting.ForLanguage(language);
                if (definition != null)
                    HighlightBlock(document, firstInnerLine, closingLine - 1, definition, result);
            }

            line = closingLine + 1;
        }

        return result;
    }

    private static void HighlightBlock(
        TextDocument document,
        int firstLine,
        int lastLine,
        IHighlightingDefinition definition,
        Dictionary<int, List<ColoredPart>> result)
    {
        var start = document.GetLineByNumber(firstLine).Offset;
        var end = document.GetLineByNumber(lastLine).EndOffset;

        // A scratch copy keeps the re-highlighting from running over the whole note on
        // every change in the editor itself.
        var scratch = new TextDocument(document.GetText(start, end - start));
        var highlighter = new DocumentHighlighter(scratch, definition);
        for (var scratchLine = 1; scratchLine <= scratch.LineCount; scratchLine++)
        {
            var scratchDocumentLine = scratch.GetLineByNumber(scratchLine);
            var parts = new List<ColoredPart>();
            // Section offsets are relative to the scratch document; subtracting the line offset
            // gives a column, and scratch line n maps to document line firstLine + n - 1. Lines
            // without sections get no entry.
            foreach (var section in highlighter.HighlightLine(scratchLine).Sections)
                parts.Add(new ColoredPart(section.Offset - scratchDocumentLine.Offset, section.Length, section.Color));

            if (parts.Count > 0)
                result[firstLine + scratchLine - 1] = parts;
        }
    }

    private static string LineText(TextDocument document, int lineNumber)
    {
        var line = document.GetLineByNumber(lineNumber);
        return document.GetText(line.Offset, line.Length);
    }

    private sealed record ColoredPart(int Start, int Length, HighlightingColor Color);
}
