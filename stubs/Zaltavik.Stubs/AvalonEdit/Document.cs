// Stand-in for the AvalonEdit package: the text document with 1-based lines.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>
/// Holds the text and splits it into lines at "\r\n", "\n" or "\r". Lines and columns are
/// 1-based, offsets 0-based. Inside <see cref="RunUpdate"/> the changes raise one
/// <see cref="TextChanged"/> when the outermost update ends.
/// </summary>
public sealed class TextDocument
{
    private string _text;
    /// <summary>Offsets where each line starts; rebuilt on the first look-up after a change.</summary>
    private List<int>? _lineStarts;
    private int _updateDepth;
    private bool _changedInUpdate;

    public TextDocument()
        : this(string.Empty)
    {
    }

    public TextDocument(string initialText) => _text = initialText;

    /// <summary>Raised after every change as it happens (offset, removed length, inserted text).</summary>
    internal event Action<int, int, string>? Changed;

    public event EventHandler? TextChanged;

    public string Text { get => _text; set => Replace(0, _text.Length, value); }
    public int LineCount => LineStarts.Count;

    public UndoStack UndoStack { get; } = new();

    private List<int> LineStarts => _lineStarts ??= FindLineStarts(_text);

    public DocumentLine GetLineByNumber(int number)
    {
        var starts = LineStarts;
        var start = starts[number - 1];
        if (number == starts.Count)
            return new DocumentLine(number, start, _text.Length - start);

        var next = starts[number];
        var delimiter = next - 2 >= start && _text[next - 1] == '\n' && _text[next - 2] == '\r' ? 2 : 1;
        return new DocumentLine(number, start, next - start - delimiter);
    }

    /// <summary>The line holding <paramref name="offset"/>; the delimiter belongs to its line.</summary>
    public DocumentLine GetLineByOffset(int offset)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(offset, _text.Length);
        var index = LineStarts.BinarySearch(offset);
        return GetLineByNumber(index >= 0 ? index + 1 : ~index);
    }

    public TextLocation GetLocation(int offset)
    {
        var line = GetLineByOffset(offset);
        return new TextLocation(line.LineNumber, offset - line.Offset + 1);
    }

    public string GetText(int offset, int length) => _text.Substring(offset, length);

    public void Insert(int offset, string text) => Replace(offset, 0, text);

    public void Replace(int offset, int length, string text)
    {
        _text = _text.Remove(offset, length).Insert(offset, text);
        _lineStarts = null;
        Changed?.Invoke(offset, length, text);
        if (_updateDepth > 0)
            _changedInUpdate = true;
        else
            TextChanged?.Invoke(this, EventArgs.Empty);
    }

    public IDisposable RunUpdate()
    {
        _updateDepth++;
        return new Update(this);
    }

    private static List<int> FindLineStarts(string text)
    {
        var starts = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                i++;
            if (text[i] is '\r' or '\n')
                starts.Add(i + 1);
        }
        return starts;
    }

    private sealed class Update(TextDocument document) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            if (--document._updateDepth == 0 && document._changedInUpdate)
            {
                document._changedInUpdate = false;
                document.TextChanged?.Invoke(document, EventArgs.Empty);
            }
        }
    }
}

/// <summary>One line of a <see cref="TextDocument"/>, as it was when looked up.</summary>
public sealed class DocumentLine
{
    internal DocumentLine(int lineNumber, int offset, int length) => (LineNumber, Offset, Length) = (lineNumber, offset, length);

    /// <summary>1-based.</summary>
    public int LineNumber { get; }
    public int Offset { get; }

    /// <summary>Without the line delimiter.</summary>
    public int Length { get; }
    public int EndOffset => Offset + Length;
}

public readonly record struct TextLocation(int Line, int Column);

/// <summary>
/// The document's undo history. The stand-in editor keeps the history in its text box, which
/// clears it when <see cref="ClearAll"/> is called.
/// </summary>
public sealed class UndoStack
{
    internal event EventHandler? Cleared;

    public void ClearAll() => Cleared?.Invoke(this, EventArgs.Empty);
}
