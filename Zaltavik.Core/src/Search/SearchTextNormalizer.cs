using System.Text;

namespace Zaltavik.Core.Search;

/// <summary>
/// Text folding shared by the note index and the Clipboard search: lowercase,
/// with diacritics removed, so typing "aws" finds "AWS" and "iskrcavanje" finds
/// "iskrčavanje".
///
/// This is a shortcoming of .NET's culture comparer, not a choice: it does not
/// ignore diacritics at all on Linux, and its fold tables are tied to the Unicode
/// version of the installed ICU rather than to .NET. Folding first and comparing
/// Ordinally is the only matching that behaves the same everywhere.
/// </summary>
public static class SearchTextNormalizer
{
    public static string Normalize(string text)
    {
        if (text.Length == 0)
        {
            return text;
        }

        // đ/Đ have no canonical decomposition, so NFD would keep them — and
        // Croatian text would then never match "dodi" against "dođi".
        var decomposed = text.Replace('đ', 'd').Replace('Đ', 'D')
            .Normalize(NormalizationForm.FormD);

        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            // After FormD the diacritics are separate non-spacing marks, so dropping them leaves
            // the base letters: "č" becomes "c".
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                // Invariant lowering keeps the result independent of the current culture.
                sb.Append(char.ToLowerInvariant(ch));
            }
        }

        return sb.ToString();
    }
}
