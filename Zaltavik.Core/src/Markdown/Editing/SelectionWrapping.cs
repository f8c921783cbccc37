using System;

namespace Zaltavik.Core.Markdown.Editing;

/// <summary>
/// Code behind typing over a selection in the note editor: a character ('*', '_',
/// '`', '~', '[') replaces the selection with a wrapped form (intelligent wrapping).
/// </summary>
public static class SelectionWrapping
{
  /// <summary>
  /// Computes the result of typing <paramref name="typed"/> over the selection
  /// <paramref name="start"/>+<paramref name="length"/>:
  /// <para/>
  /// - Markup (<c>* _ ` ~</c>) wraps the text in the marker: the selection remains
  ///   selected.
  /// <para/>
  /// - A bracket (<c>[</c>) wraps the text as a link <c>[text]()</c>: the caret lands
  ///   between the parentheses.
  /// <para/>
  /// - The URL is recognized by <see cref="Link"/> rather than by <c>[</c>: pasting
  ///   an address over a selection is its own edit.
  /// <para/>
  /// A nonexistent selection (the caller falls back to inserting) or an unsupported
  /// character return <c>null</c>.
  /// </summary>
  public static TextEdit? WrapTyped(string text, int start, int length, char typed)
  {
    // With no selection, the caller inserts the typed character normally.
    if (length <= 0) return null;
    return typed switch
    {
      '*' or '_' or '`' or '~' => Surround(text, start, length, typed.ToString(), typed.ToString()),
      '[' => LinkAround(text, start, length),
      _ => null,
    };
  }

  /// <summary>
  /// A toggle for the bold (<c>**</c>) and italics (<c>*</c>) buttons: with a
  /// selection that is already surrounded by the markers, they are removed; a collapsed
  /// caret inserts an empty pair with the caret inside.
  /// </summary>
  public static TextEdit Toggle(string text, int start, int length, string marker)
  {
    // A collapsed caret gets an empty pair, e.g. "**" + "**" with the caret at start+2.
    if (length == 0)
      return new TextEdit(start, 0, marker + marker, start + marker.Length, 0);

    var n = marker.Length;
    var selected = text[start..(start + length)];
    // Markers found outside the selection are removed together with it, and the same text stays
    // selected at the shifted start.
    var enclosed = start >= n && start + length + n <= text.Length &&
                   text.AsSpan(start - n, n).SequenceEqual(marker) &&
                   text.AsSpan(start + length, n).SequenceEqual(marker);
    // A single "*" next to the selection may be half of a bold "**" marker; only the
    // character beyond it tells them apart, and then the italics are not removed.
    var partOfLarger = n == 1 && marker == "*" &&
                       ((start - n > 0 && text[start - n - 1] == '*') ||
                        (start + length + n < text.Length && text[start + length + n] == '*'));
    if (enclosed && !partOfLarger)
      return new TextEdit(start - n, length + 2 * n, selected, start - n, length);
    // Markers inside the selection are stripped only when both ends carry them; a selection
    // starting with "**" is not stripped as italics.
    if (length >= 2 * n && selected.StartsWith(marker, StringComparison.Ordinal)
        && selected.EndsWith(marker, StringComparison.Ordinal)
        && (n != 1 || !selected.StartsWith("**", StringComparison.Ordinal)))
    {
      var inner = selected[n..^n];
      return new TextEdit(start, length, inner, start, inner.Length);
    }

    // Otherwise the marker is added around the text, and the selection is kept on the original
    // text.
    return Surround(text, start, length, marker, marker);
  }

  /// <summary>
  /// The link button: an empty selection gives the template with the caret between
  /// the brackets, a full address an inline link with the caret there, and other
  /// text a link with the caret between the parentheses.
  /// </summary>
  public static TextEdit Link(string text, int start, int length)
  {
    if (length == 0)
      return new TextEdit(start, 0, "[]()", start + 1, 0);
    var selected = text[start..(start + length)];
    // A bare address goes into the parentheses, and the caret waits in the empty label.
    if (IsAddress(selected))
      return new TextEdit(start, length, "[](" + selected + ")", start + 1, 0);
    return LinkAround(text, start, length);
  }

  private static TextEdit Surround(
    string text, int start, int length, string open, string close)
    => new(start, length, open + text[start..(start + length)] + close,
        start + open.Length, length);

  private static TextEdit LinkAround(string text, int start, int length)
  {
    var result = "[" + text[start..(start + length)] + "]()";
    // The caret lands just before the closing ")", so the address can be typed at once.
    return new TextEdit(start, length, result, start + result.Length - 1, 0);
  }

  private static bool IsAddress(string text)
    => text.Length > 4
       && !System.Linq.Enumerable.Any(text, char.IsWhiteSpace)
       && (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
           || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
           || text.StartsWith("www.", StringComparison.OrdinalIgnoreCase));
}
