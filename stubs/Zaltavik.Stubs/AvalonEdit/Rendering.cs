// Stand-in for the AvalonEdit package: the text view and its line transformers. Redraw runs every
// transformer over every document line; the hosted text box still shows the text in one colour.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public interface IVisualLineTransformer
{
    void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements);
}

public interface ITextRunConstructionContext
{
    VisualLine VisualLine { get; }
}

/// <summary>Shows the document through the text box it hosts, and runs the line transformers.</summary>
public class TextView : FrameworkElement
{
    internal TextView(TextDocument document)
    {
        Document = document;
        Box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
        {
            if (e.HorizontalChange != 0 || e.VerticalChange != 0)
                ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
        }));
        AddVisualChild(Box);
    }

    public event EventHandler? ScrollOffsetChanged;

    public TextDocument Document { get; }

    public IList<IVisualLineTransformer> LineTransformers { get; } = new List<IVisualLineTransformer>();

    internal System.Windows.Controls.TextBox Box { get; } = new() { AcceptsReturn = true, AcceptsTab = true, BorderThickness = new Thickness(0) };

    /// <summary>Rebuilds every line in the text box's font and colour, then runs each transformer on it in order.</summary>
    public void Redraw()
    {
        var typeface = new Typeface(Box.FontFamily, Box.FontStyle, Box.FontWeight, Box.FontStretch);
        for (var number = 1; number <= Document.LineCount; number++)
        {
            var line = new VisualLine(Document.GetLineByNumber(number), new VisualLineElementTextRunProperties(typeface, Box.Foreground));
            var context = new RunContext(line);
            foreach (var transformer in LineTransformers)
                transformer.Transform(context, line.ElementList);
        }
    }

    /// <summary>How far the text is scrolled; visual positions minus this give view coordinates.</summary>
    public Vector ScrollOffset => new(Box.HorizontalOffset, Box.VerticalOffset);

    /// <summary>
    /// The point of a 1-based line and column in the scrolled-through text (view coordinates plus
    /// <see cref="ScrollOffset"/>), at the top or bottom of its line. Before layout it is (0, 0).
    /// </summary>
    public Point GetVisualPosition(TextViewPosition position, VisualYPosition yPositionMode)
    {
        var line = Document.GetLineByNumber(position.Line);
        var rect = Box.GetRectFromCharacterIndex(Math.Min(line.Offset + position.Column - 1, line.EndOffset));
        if (rect.IsEmpty)
            return new Point();
        var edge = yPositionMode == VisualYPosition.LineBottom ? rect.BottomLeft : rect.TopLeft;
        return Box.TranslatePoint(edge, this) + ScrollOffset;
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => Box;
    protected override Size MeasureOverride(Size availableSize) { Box.Measure(availableSize); return Box.DesiredSize; }
    protected override Size ArrangeOverride(Size finalSize) { Box.Arrange(new Rect(finalSize)); return finalSize; }

    private sealed record RunContext(VisualLine VisualLine) : ITextRunConstructionContext;
}

/// <summary>Which edge of a line <see cref="TextView.GetVisualPosition"/> gives.</summary>
public enum VisualYPosition
{
    LineTop,
    LineBottom
}

public sealed class VisualLine
{
    internal VisualLine(DocumentLine line, VisualLineElementTextRunProperties properties)
    {
        FirstDocumentLine = line;
        if (line.Length > 0)
            ElementList.Add(new VisualLineElement(0, line.Length, properties));
    }

    public DocumentLine FirstDocumentLine { get; }
    internal List<VisualLineElement> ElementList { get; } = [];
}

public sealed class VisualLineElement
{
    internal VisualLineElement(int relativeTextOffset, int documentLength, VisualLineElementTextRunProperties properties)
        => (RelativeTextOffset, DocumentLength, TextRunProperties) = (relativeTextOffset, documentLength, properties);

    public int RelativeTextOffset { get; }
    public int DocumentLength { get; private set; }
    public VisualLineElementTextRunProperties TextRunProperties { get; }

    internal VisualLineElement SplitAt(int relativeOffset)
    {
        var tail = new VisualLineElement(relativeOffset, RelativeTextOffset + DocumentLength - relativeOffset, TextRunProperties.Clone());
        DocumentLength = relativeOffset - RelativeTextOffset;
        return tail;
    }
}

public sealed class VisualLineElementTextRunProperties
{
    internal VisualLineElementTextRunProperties(Typeface typeface, Brush foregroundBrush) => (Typeface, ForegroundBrush) = (typeface, foregroundBrush);

    public Typeface Typeface { get; private set; }
    public Brush ForegroundBrush { get; private set; }

    public void SetForegroundBrush(Brush foregroundBrush) => ForegroundBrush = foregroundBrush;
    public void SetTypeface(Typeface typeface) => Typeface = typeface;
    internal VisualLineElementTextRunProperties Clone() => new(Typeface, ForegroundBrush);
}

/// <summary>A transformer that colours document lines one at a time.</summary>
public abstract class DocumentColorizingTransformer : IVisualLineTransformer
{
    private ITextRunConstructionContext? _context;
    private IList<VisualLineElement>? _elements;

    /// <summary>The context of the line being coloured; only set while <see cref="ColorizeLine"/> runs.</summary>
    protected ITextRunConstructionContext CurrentContext => _context ?? throw new InvalidOperationException("No line is being coloured.");

    public void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements)
    {
        (_context, _elements) = (context, elements);
        try
        {
            ColorizeLine(context.VisualLine.FirstDocumentLine);
        }
        finally
        {
            (_context, _elements) = (null, null);
        }
    }

    protected abstract void ColorizeLine(DocumentLine line);

    /// <summary>
    /// Runs <paramref name="action"/> on the elements inside the document range
    /// <paramref name="startOffset"/>..<paramref name="endOffset"/>, first splitting elements at
    /// its ends so nothing outside it changes.
    /// </summary>
    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
    {
        var elements = _elements ?? throw new InvalidOperationException("No line is being coloured.");
        var lineStart = CurrentContext.VisualLine.FirstDocumentLine.Offset;
        var (start, end) = (startOffset - lineStart, endOffset - lineStart);
        SplitAt(elements, start);
        SplitAt(elements, end);
        foreach (var element in elements)
        {
            if (element.RelativeTextOffset >= start && element.RelativeTextOffset + element.DocumentLength <= end)
                action(element);
        }
    }

    private static void SplitAt(IList<VisualLineElement> elements, int relativeOffset)
    {
        var index = elements.ToList().FindIndex(e => e.RelativeTextOffset < relativeOffset && relativeOffset < e.RelativeTextOffset + e.DocumentLength);
        if (index >= 0)
            elements.Insert(index + 1, elements[index].SplitAt(relativeOffset));
    }
}
