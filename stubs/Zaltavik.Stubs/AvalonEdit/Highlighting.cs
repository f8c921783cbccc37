// Stand-in for the AvalonEdit package: highlighting definitions made of regex rules, and the
// highlighter that applies them line by line.
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Highlighting;

/// <summary>A language's highlighting: a name and the rules of its main rule set.</summary>
public interface IHighlightingDefinition
{
    string Name { get; }
    HighlightingRuleSet MainRuleSet { get; }
}

public class HighlightingRuleSet
{
    public IList<HighlightingRule> Rules { get; } = new List<HighlightingRule>();
}

/// <summary>Text matching <see cref="Regex"/> gets <see cref="Color"/>.</summary>
public class HighlightingRule
{
    public required Regex Regex { get; set; }
    public required HighlightingColor Color { get; set; }
}

/// <summary>A colour and font style; null members leave the text's own.</summary>
public class HighlightingColor
{
    public HighlightingBrush? Foreground { get; set; }
    public FontWeight? FontWeight { get; set; }
    public FontStyle? FontStyle { get; set; }
}

public abstract class HighlightingBrush
{
    public abstract Brush? GetBrush(ITextRunConstructionContext context);
}

public sealed class SimpleHighlightingBrush : HighlightingBrush
{
    private readonly SolidColorBrush _brush;

    public SimpleHighlightingBrush(Color color)
    {
        _brush = new SolidColorBrush(color);
        _brush.Freeze();
    }

    public override Brush GetBrush(ITextRunConstructionContext context) => _brush;
}

public class HighlightedSection
{
    public int Offset { get; set; }
    public int Length { get; set; }
    public required HighlightingColor Color { get; set; }
}

public class HighlightedLine
{
    public IList<HighlightedSection> Sections { get; } = new List<HighlightedSection>();
}

/// <summary>
/// Applies a definition's rules to a document line by line. From the start of the line, the rule
/// whose match begins first wins (the earlier rule on a tie); scanning resumes after that match.
/// Empty matches are ignored. Nothing spans lines.
/// </summary>
public class DocumentHighlighter(TextDocument document, IHighlightingDefinition definition)
{
    public HighlightedLine HighlightLine(int lineNumber)
    {
        var line = document.GetLineByNumber(lineNumber);
        var text = document.GetText(line.Offset, line.Length);
        var result = new HighlightedLine();
        var position = 0;
        while (position < text.Length)
        {
            (Match Match, HighlightingColor Color)? first = null;
            foreach (var rule in definition.MainRuleSet.Rules)
            {
                var match = rule.Regex.Match(text, position);
                while (match.Success && match.Length == 0)
                    match = match.NextMatch();
                if (match.Success && (first == null || match.Index < first.Value.Match.Index))
                    first = (match, rule.Color);
            }
            if (first is null)
                break;

            var (found, color) = first.Value;
            result.Sections.Add(new HighlightedSection { Offset = line.Offset + found.Index, Length = found.Length, Color = color });
            position = found.Index + found.Length;
        }
        return result;
    }
}

/// <summary>Colours the editor's lines with its <see cref="TextEditor.SyntaxHighlighting"/>.</summary>
internal sealed class HighlightingColorizer(TextDocument document, IHighlightingDefinition definition) : DocumentColorizingTransformer
{
    private readonly DocumentHighlighter _highlighter = new(document, definition);

    protected override void ColorizeLine(DocumentLine line)
    {
        var context = CurrentContext;
        foreach (var section in _highlighter.HighlightLine(line.LineNumber).Sections)
            ChangeLinePart(section.Offset, section.Offset + section.Length, element => Apply(element, section.Color, context));
    }

    private static void Apply(VisualLineElement element, HighlightingColor color, ITextRunConstructionContext context)
    {
        var properties = element.TextRunProperties;
        if (color.Foreground?.GetBrush(context) is { } brush)
            properties.SetForegroundBrush(brush);
        var typeface = properties.Typeface;
        properties.SetTypeface(new Typeface(typeface.FontFamily, color.FontStyle ?? typeface.Style,
            color.FontWeight ?? typeface.Weight, typeface.Stretch));
    }
}
