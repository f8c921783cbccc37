namespace Zaltavik.Core.Markdown.Editing;

/// <summary>
/// Auto-closes brackets and backticks, and steps over a closer that is typed when it is already
/// next.
/// </summary>
public static class BracketPairing
{
    /// <returns>The edit for <paramref name="typed"/>, or null when normal typing is right.</returns>
    public static TextEdit? TypeChar(string text, int caret, char typed)
    {
        var next = caret < text.Length ? text[caret] : '\0';
        var previous = caret > 0 ? text[caret - 1] : '\0';

        // Typing a closer that is already there steps over it instead of doubling it.
        if (typed is ')' or ']' or '}' or '`' && next == typed)
            return new TextEdit(caret, 0, string.Empty, caret + 1, 0);

        // A pair is only inserted before whitespace, a closer or the end of the text, so typing
        // "(" right before a word adds just "(".
        var closing = typed switch { '(' => ')', '[' => ']', '{' => '}', '`' => '`', _ => '\0' };
        if (closing == '\0' ||
            !(next == '\0' || char.IsWhiteSpace(next) || next is ')' or ']' or '}'))
            return null;

        // No backtick pair right after a word or another backtick.
        if (typed == '`' && (char.IsLetterOrDigit(previous) || previous == '`')) return null;

        // The caret lands between the two characters, for example "|" in "(|)".
        return new TextEdit(caret, 0, new string(new[] { typed, closing }), caret + 1, 0);
    }
}
