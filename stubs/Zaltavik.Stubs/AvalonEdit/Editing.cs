// Stand-in for the AvalonEdit package: the editing area, its caret and selection, all backed by
// the text box the text view hosts.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>
/// The editing area around the text view. Focus given to it goes on to the text box, so key and
/// text input events tunnel through it.
/// </summary>
public class TextArea : Control
{
    private int _caretOffset;
    private (int Start, int Length) _selection;

    static TextArea()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextArea), new FrameworkPropertyMetadata(typeof(TextArea)));
    }

    internal TextArea(TextDocument document)
    {
        TextView = new TextView(document);
        Caret = new Caret(this);
        Box.SelectionChanged += (_, _) => OnBoxSelectionChanged();
        // The text box marks text input handled, so handled events are asked for too.
        Box.AddHandler(TextInputEvent, new TextCompositionEventHandler((_, e) => TextEntered?.Invoke(this, e)), true);
        AddVisualChild(TextView);
    }

    /// <summary>Raised when the selected range changes; caret moves with nothing selected do not count.</summary>
    public event EventHandler? SelectionChanged;

    /// <summary>Raised after typed text went in.</summary>
    public event TextCompositionEventHandler? TextEntered;

    public TextView TextView { get; }
    public Caret Caret { get; }

    public Selection Selection
    {
        get => Selection.Create(this, Box.SelectionStart, Box.SelectionStart + Box.SelectionLength);
        set => Box.Select(value.StartOffset, value.EndOffset - value.StartOffset);
    }

    internal System.Windows.Controls.TextBox Box => TextView.Box;

    public void ClearSelection() => Box.Select(Box.CaretIndex, 0);

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => TextView;
    protected override Size MeasureOverride(Size constraint) { TextView.Measure(constraint); return TextView.DesiredSize; }
    protected override Size ArrangeOverride(Size arrangeBounds) { TextView.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this))
            Box.Focus();
    }

    private void OnBoxSelectionChanged()
    {
        var selection = Box.SelectionLength == 0 ? default : (Box.SelectionStart, Box.SelectionLength);
        if (selection != _selection)
        {
            _selection = selection;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
        if (Box.CaretIndex != _caretOffset)
        {
            _caretOffset = Box.CaretIndex;
            Caret.OnPositionChanged();
        }
    }
}

public sealed class Caret
{
    private readonly TextArea _area;

    internal Caret(TextArea area) => _area = area;

    public event EventHandler? PositionChanged;

    /// <summary>
    /// Setting the caret leaves the selection alone: the text box's caret sits at an end of its
    /// selection, so a caret set to either end keeps the selection.
    /// </summary>
    public int Offset
    {
        get => _area.Box.CaretIndex;
        set
        {
            var box = _area.Box;
            if (box.SelectionLength == 0 || (value != box.SelectionStart && value != box.SelectionStart + box.SelectionLength))
                box.CaretIndex = value;
        }
    }

    /// <summary>Scrolls the caret's line into view when it is outside the visible lines.</summary>
    public void BringCaretToView()
    {
        var box = _area.Box;
        var line = box.GetLineIndexFromCharacterIndex(box.CaretIndex);
        if (line >= 0 && (line < box.GetFirstVisibleLineIndex() || line > box.GetLastVisibleLineIndex()))
            box.ScrollToLine(line);
    }

    internal void OnPositionChanged() => PositionChanged?.Invoke(this, EventArgs.Empty);
}

public abstract class Selection
{
    private protected Selection(int startOffset, int endOffset)
        => (StartOffset, EndOffset) = (Math.Min(startOffset, endOffset), Math.Max(startOffset, endOffset));

    public bool IsEmpty => StartOffset == EndOffset;
    internal int StartOffset { get; }
    internal int EndOffset { get; }

    public static Selection Create(TextArea textArea, int startOffset, int endOffset) => new SimpleSelection(startOffset, endOffset);

    private sealed class SimpleSelection(int startOffset, int endOffset) : Selection(startOffset, endOffset);
}

/// <summary>A rectangular selection; the text box cannot select a rectangle, so none is ever made.</summary>
public sealed class RectangleSelection : Selection
{
    private RectangleSelection()
        : base(0, 0)
    {
    }
}
