using System.Windows;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;

namespace Zaltavik.App.ViewModels;

/// <summary>One row of the popup: either a metadata field or a code block.</summary>
public sealed class PopupFieldItem
{
    private const string Mask = "●●●●●●●●";

    private readonly string _text;
    private readonly string _display;

    private PopupFieldItem(Note note, string name, int number, string text, string display, bool isDefault, bool isSecret, bool isCode)
    {
        Note = note;
        Name = name;
        // Only numbers 0 to 9 get a visible label; higher rows show none.
        Number = number <= 9 ? number.ToString() : string.Empty;
        _text = text;
        _display = display;
        IsDefault = isDefault;
        IsSecret = isSecret;
        IsCode = isCode;
    }

    public static PopupFieldItem FromField(Note note, string name, int number, bool isDefault) =>
        new(note, name, number, NoteFieldText.Get(note, name), Single(NoteFieldText.Get(note, name)), isDefault, NoteSecrets.IsSecret(note, name), false);

    public static PopupFieldItem FromCodeBlock(Note note, NoteCodeBlock block, int number, int blockIndex)
    {
        // Name order: block title, then language with index, then a localized numbered label.
        var name = block.Title.Length > 0 ? block.Title : block.Language.Length > 0 ? $"{block.Language} #{blockIndex}" : Loc.F("popup.codeBlock", blockIndex);
        // Code blocks are never default or secret, so their code is always shown unmasked.
        return new(note, name, number, block.Code, Single(block.Code), false, false, true);
    }

    public Note Note { get; }
    public string Name { get; }
    public string Number { get; }
    public bool IsDefault { get; }
    public bool IsSecret { get; }
    public bool IsCode { get; }
    /// <summary>
    /// Secret fields show a fixed mask whatever their length, while PasteText still holds the real
    /// value.
    /// </summary>
    public string DisplayValue => IsSecret ? Mask : _display;
    public string PasteText => _text;
    // Every vault note is sensitive, not only when a field is marked secret.
    public bool IsSensitive => Note.IsVault;

    // A popup row is one line: each line break reads as a space.
    private static string Single(string text) => text.ReplaceLineEndings(" ");
}
