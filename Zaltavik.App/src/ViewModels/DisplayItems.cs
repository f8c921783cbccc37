using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zaltavik.App.Editor;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
namespace Zaltavik.App.ViewModels;
public sealed class PopupItem
{
    // The preview exists so that a long clip can be skimmed without opening
    // it. These are display limits only; the paste path reads PasteText, not
    // this, so they cannot alter what gets copied or pasted.
    const int PreviewMaxLines = 12;
    const int PreviewMaxChars = 1500;

    // A title is one line on the list, so it is trimmed for display.
    const int TitleMaxChars = 150;

    PopupItem(
        string key,
        string title,
        string detail,
        ClipboardItem? clipboardItem,
        Note? note,
        string? fieldName = null)
    {
        Key = key;
        Title = title;
        Detail = detail;
        ClipboardItem = clipboardItem;
        Note = note;
        FieldName = fieldName;
    }

    // Note field it stands for, if any.
    public string? FieldName { get; }

    public string Key { get; }
    public string Title { get; }
    public string Detail { get; }
    public ClipboardItem? ClipboardItem { get; }
    public Note? Note { get; }
    public bool IsPinned => ClipboardItem?.IsPinned ?? false;
    public bool CanDelete => ClipboardItem != null; // notes delete from their own menu

    public string? SectionHeader { get; set; }

    /// <summary>
    /// Whether the content is monospaced. What gets copied is code, so it is
    /// shown as code; a markdown note keeps its prose font.
    /// </summary>
    public bool UsesCodeFont => ClipboardItem != null;

    /// <summary>
    /// Pinned wins over kind; note items split into field entries and whole notes.
    /// </summary>
    public Wpf.Ui.Controls.SymbolRegular Symbol => IsPinned
        ? Wpf.Ui.Controls.SymbolRegular.Pin24
        : ClipboardItem == null
            ? FieldName != null
                ? Wpf.Ui.Controls.SymbolRegular.TextColumnSettings24
                : Wpf.Ui.Controls.SymbolRegular.Document24
            : Wpf.Ui.Controls.SymbolRegular.ClipboardText24;

    /// <summary>
    /// Note wins over clipboard text, so an item built with neither would fail here on the null
    /// clipboard entry.
    /// </summary>
    public string PreviewLanguage => Note != null
        ? "MarkDown"
        : LanguageGuesser.Guess(ClipboardItem!.Text);

    bool? _hasSubItems;

    /// <summary>
    /// Whether the item expands in the palette: a note's copyable body or its
    /// code blocks. Drives the chevron and the keys that move into it.
    /// </summary>
    public bool HasSubItems => _hasSubItems ??= Note != null
        && FieldName == null
        && (NoteFieldText.CopyableFields(Note).Count > 0 || NoteCodeBlocks.Get(Note.Content).Count > 0);

    // Vault notes are marked as sensitive in the palette.
    public bool IsSensitive => Note?.IsVault ?? false;

    /// <summary>What gets put on the clipboard when this entry is chosen.</summary>
    public string PasteText => ClipboardItem?.Text
        ?? (FieldName is null
            ? NoteDefaultField.Get(Note) is { } pasted
                ? NoteFieldText.Get(Note!, pasted)
                : NoteCopyText.Get(Note!)
            : NoteFieldText.Get(Note!, FieldName));

    /// <summary>
    /// A clipboard entry previews its own text; otherwise Note is required, and leading and
    /// trailing blank lines of the note body are dropped so the preview starts at content.
    /// </summary>
    public string PreviewText => CreatePreview(ClipboardItem?.Text ?? Note!.Content.Trim('\r', '\n'));

    public static PopupItem FromClipboard(ClipboardItem item) => new(
        "c:" + item.Id, SingleLine(item.Text),
        RelativeTime(item.CopiedAt),
        item, null);

    public static PopupItem FromField(Note note, string fieldName) => new(
        "f:" + note.RelativePath + "\n" + fieldName,
        SingleLine(note.Title + " › " + fieldName),
        string.Empty, null, note, fieldName);

    public static PopupItem FromNote(Note note) => new(
        "n:" + note.RelativePath,
        SingleLine(note.Title), string.Empty, null, note);

    static string RelativeTime(DateTimeOffset when)
    {
        // Future timestamps give a negative span and read as just now. Minutes and hours are
        // truncated, so 119 minutes shows as 1 h.
        var span = DateTimeOffset.Now - when;
        if (span.TotalMinutes < 1) return Loc.T("popup.justNow");
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} h";
        // The date pattern is localised, but the invariant culture keeps month names and digits
        // fixed.
        return when.LocalDateTime.ToString(Loc.T("format.shortDate"), CultureInfo.InvariantCulture);
    }

    static string SingleLine(string text)
    {
        var single = text.ReplaceLineEndings(" ").Trim();
        // The cut adds an ellipsis, so a trimmed title is 151 characters.
        return single.Length <= TitleMaxChars ? single : single[..TitleMaxChars] + "…";
    }

    /// <summary>
    /// Limits the preview to its first lines and characters, marking a cut
    /// with a trailing ellipsis line.
    /// </summary>
    static string CreatePreview(string text)
    {
        // Line endings are normalised first so CRLF text counts lines the same as LF. Example: 20
        // lines of 200 chars keeps 12 lines, 2411 chars, then cuts to 1500 and appends the
        // ellipsis line.
        var lines = text.ReplaceLineEndings("\n").Split('\n');
        var preview = string.Join('\n', lines.Take(PreviewMaxLines));
        var truncated = lines.Length > PreviewMaxLines;

        if (preview.Length > PreviewMaxChars)
        {
            preview = preview[..PreviewMaxChars];
            truncated = true;
        }

        return truncated ? preview + "\n…" : preview;
    }
}
public sealed record ProcessItem(
    string Key,
    string Number,
    string Label,
    string Description,
    Wpf.Ui.Controls.SymbolRegular Symbol,
    int Count,
    bool IsSelected,
    System.Windows.Input.ICommand Select,
    System.Windows.Media.Brush Accent,
    System.Windows.Media.Brush Tint,
    IReadOnlyList<BarSegment> Bar)
{
    // True when there is something to draw.
    public bool HasBar => Bar.Count > 0;
}
/// <summary>One status' share of an overview bar.</summary>
public sealed record BarSegment(string StatusKey, int Count);
public sealed record FolderStatusItem(
    string Key,
    string Label,
    string Description,
    int Count,
    bool IsSelected,
    System.Windows.Input.ICommand Select);
public sealed partial class BoardCardItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    readonly Action<BoardCardItem> select;

    public BoardCardItem(
        MainListItem item,
        System.Windows.Input.ICommand open,
        Action<BoardCardItem> select,
        string? outFor = null,
        string? outTo = null)
    {
        this.select = select;
        Item = item;
        Open = open;
        OutFor = outFor;
        OutTo = outTo;
    }

    public MainListItem Item { get; }

    /// <summary>Note the card shows, if any.</summary>
    public Note? Note { get; init; }

    public System.Windows.Input.ICommand Open { get; }

    System.Windows.Input.ICommand? _select;
    /// <summary>
    /// Created on first use and reused, so bindings see one command instance per card.
    /// </summary>
    public System.Windows.Input.ICommand Select => _select ??= new CommunityToolkit.Mvvm.Input.RelayCommand(() => select(this));

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    bool _isSelected;

    public string? OutFor { get; }
    public string? OutTo { get; }
    /// <summary>
    /// A card shows its out section when either side is set; each side can also be shown alone.
    /// </summary>
    public bool HasOut => OutFor != null || OutTo != null;
    public bool HasOutFor => OutFor != null;
    public bool HasOutTo => OutTo != null;
}
/// <summary>One board column, with its live count.</summary>
public sealed record BoardColumnItem(
    string Title,
    string StatusKey,
    IReadOnlyList<object> Entries,
    int Count);
