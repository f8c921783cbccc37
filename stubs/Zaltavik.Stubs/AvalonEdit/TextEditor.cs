// Stand-in for the AvalonEdit package: the editor control. No editor engine: a WPF text box shows
// and edits the text and is kept in step with the TextDocument both ways.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

/// <summary>A 1-based line and column in the text view.</summary>
public readonly record struct TextViewPosition(int Line, int Column);

/// <summary>
/// A text editor over a <see cref="TextDocument"/>. Each document change redraws the text view,
/// running the syntax highlighting and the line transformers. No line numbers are drawn.
/// </summary>
public class TextEditor : Control
{
    public static readonly DependencyProperty IsReadOnlyProperty = Register(nameof(IsReadOnly), false);
    public static readonly DependencyProperty WordWrapProperty = Register(nameof(WordWrap), false,
        (d, e) => ((TextEditor)d).Box.TextWrapping = e.NewValue is true ? TextWrapping.Wrap : TextWrapping.NoWrap);
    public static readonly DependencyProperty ShowLineNumbersProperty = Register(nameof(ShowLineNumbers), false);
    public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty = Register(nameof(HorizontalScrollBarVisibility), ScrollBarVisibility.Auto);
    public static readonly DependencyProperty VerticalScrollBarVisibilityProperty = Register(nameof(VerticalScrollBarVisibility), ScrollBarVisibility.Auto);

    private IHighlightingDefinition? _syntaxHighlighting;
    private HighlightingColorizer? _colorizer;
    /// <summary>Set while a change is copied between the text box and the document.</summary>
    private bool _syncing;

    static TextEditor()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(typeof(TextEditor)));
    }

    public TextEditor()
    {
        TextArea = new TextArea(Document);
        Bind(System.Windows.Controls.Primitives.TextBoxBase.IsReadOnlyProperty, IsReadOnlyProperty);
        Bind(ScrollViewer.HorizontalScrollBarVisibilityProperty, HorizontalScrollBarVisibilityProperty);
        Bind(ScrollViewer.VerticalScrollBarVisibilityProperty, VerticalScrollBarVisibilityProperty);
        Bind(ForegroundProperty, ForegroundProperty);
        Bind(BackgroundProperty, BackgroundProperty);
        Box.TextChanged += (_, _) => CopyBoxToDocument();
        Document.Changed += CopyChangeToBox;
        Document.TextChanged += (_, _) =>
        {
            TextArea.TextView.Redraw();
            TextChanged?.Invoke(this, EventArgs.Empty);
        };
        // The text box holds the undo history, so clearing the document's clears the box's.
        Document.UndoStack.Cleared += (_, _) =>
        {
            Box.IsUndoEnabled = false;
            Box.IsUndoEnabled = true;
        };
        AddVisualChild(TextArea);
    }

    public event EventHandler? TextChanged;

    public TextDocument Document { get; } = new();
    public TextArea TextArea { get; }

    /// <summary>Setting the text replaces the whole document and puts the caret at the start.</summary>
    public string Text
    {
        get => Document.Text;
        set
        {
            Document.Text = value;
            CaretOffset = 0;
        }
    }

    public int CaretOffset { get => TextArea.Caret.Offset; set => TextArea.Caret.Offset = value; }
    public int SelectionStart => Box.SelectionStart;
    public int SelectionLength => Box.SelectionLength;
    public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
    public bool WordWrap { get => (bool)GetValue(WordWrapProperty); set => SetValue(WordWrapProperty, value); }
    public bool ShowLineNumbers { get => (bool)GetValue(ShowLineNumbersProperty); set => SetValue(ShowLineNumbersProperty, value); }
    public ScrollBarVisibility HorizontalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
    public ScrollBarVisibility VerticalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }

    /// <summary>Highlighting the text view applies before the App's line transformers; null removes it.</summary>
    public IHighlightingDefinition? SyntaxHighlighting
    {
        get => _syntaxHighlighting;
        set
        {
            var transformers = TextArea.TextView.LineTransformers;
            if (_colorizer is not null)
                transformers.Remove(_colorizer);
            _syntaxHighlighting = value;
            _colorizer = value is null ? null : new HighlightingColorizer(Document, value);
            if (_colorizer is not null)
                transformers.Insert(0, _colorizer);
            TextArea.TextView.Redraw();
        }
    }

    private System.Windows.Controls.TextBox Box => TextArea.TextView.Box;

    public void ScrollToHome() => Box.ScrollToHome();

    /// <summary>Scrolls the 1-based document <paramref name="line"/> to the top; before layout nothing scrolls.</summary>
    public void ScrollToLine(int line)
    {
        var index = Box.GetLineIndexFromCharacterIndex(Document.GetLineByNumber(line).Offset);
        if (index >= 0)
            Box.ScrollToLine(index);
    }

    /// <summary>The character under <paramref name="point"/> (relative to the editor), or null where there is none.</summary>
    public TextViewPosition? GetPositionFromPoint(Point point)
    {
        var index = Box.GetCharacterIndexFromPoint(TranslatePoint(point, Box), false);
        if (index < 0)
            return null;
        var location = Document.GetLocation(index);
        return new TextViewPosition(location.Line, location.Column);
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => TextArea;
    protected override Size MeasureOverride(Size constraint) { TextArea.Measure(constraint); return TextArea.DesiredSize; }
    protected override Size ArrangeOverride(Size arrangeBounds) { TextArea.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this))
            Box.Focus();
    }

    private static DependencyProperty Register<T>(string name, T defaultValue, PropertyChangedCallback? changed = null)
        => DependencyProperty.Register(name, typeof(T), typeof(TextEditor), new FrameworkPropertyMetadata(defaultValue, changed));

    private void Bind(DependencyProperty boxProperty, DependencyProperty editorProperty)
        => Box.SetBinding(boxProperty, new Binding { Path = new PropertyPath(editorProperty), Source = this });

    /// <summary>Writes what was typed into the document as one replacement of the changed middle.</summary>
    private void CopyBoxToDocument()
    {
        if (_syncing)
            return;
        var (before, after) = (Document.Text, Box.Text);
        var prefix = 0;
        while (prefix < before.Length && prefix < after.Length && before[prefix] == after[prefix])
            prefix++;
        var suffix = 0;
        while (suffix < before.Length - prefix && suffix < after.Length - prefix
            && before[^(suffix + 1)] == after[^(suffix + 1)])
            suffix++;
        if (before == after)
            return;
        _syncing = true;
        Document.Replace(prefix, before.Length - prefix - suffix, after[prefix..^suffix]);
        _syncing = false;
    }

    /// <summary>
    /// Applies a document change to the text box as an edit of its own, then puts back the
    /// selection, shifted past the change as text anchors are.
    /// </summary>
    private void CopyChangeToBox(int offset, int removedLength, string insertedText)
    {
        if (_syncing)
            return;
        int Shift(int position) => position < offset ? position
            : position >= offset + removedLength ? position - removedLength + insertedText.Length
            : offset + insertedText.Length;
        var (start, end) = (Shift(Box.SelectionStart), Shift(Box.SelectionStart + Box.SelectionLength));
        _syncing = true;
        Box.Select(offset, removedLength);
        Box.SelectedText = insertedText;
        Box.Select(start, end - start);
        _syncing = false;
    }
}
