using System.Text;

namespace Zaltavik.Core.Storage;

/// <summary>
/// Maps titles to file names; the same title always gives the same name, and callers pick the
/// collision number.
/// </summary>
public static class NoteFileName
{
	public const string Extension = ".md";
	const string FallbackName = "bez-naslova";

	static readonly HashSet<string> ReservedNames = new(StringComparer.OrdinalIgnoreCase)
	{
		"con", "prn", "aux", "nul",
		"com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
		"lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9",
	};

	/// <summary>
	/// Turns a title into a filesystem-safe file name stem:
	/// lowercase transliteration to the ASCII-a-z plus hyphen character set.
	/// </summary>
	public static string Slugify(string title)
	{
		var sb = new StringBuilder();
		var pendingHyphen = false;
		var decomposed = Decompose(title);
		foreach (var c in decomposed)
		{
			if (char.IsAsciiLetterOrDigit(c))
			{
				// A hyphen is written only before the next letter or digit, so slugs never start
				// or end with one. "  Hello, World! " gives "hello-world".
				if (pendingHyphen && sb.Length > 0)
					sb.Append('-');
				pendingHyphen = false;
				sb.Append(char.ToLowerInvariant(c));
			}
			else if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
			{
				// separators and punctuation collapse into a single hyphen; combining marks are dropped
				pendingHyphen = true;
			}
		}
		var slug = sb.ToString();
		if (slug.Length == 0)
			return FallbackName;
		// Reserved device names get a suffix, so "Con" becomes "con-1".
		return ReservedNames.Contains(slug) ? slug + "-1" : slug;
	}

	/// <summary>
	/// The file name for a title: slug plus <c>.md</c>, with a collision suffix when number &gt; 1.
	/// </summary>
	public static string Create(string title, int number = 1)
	{
		var slug = Slugify(title);
		// Numbers of 1 or less give the bare slug; 3 gives "slug-3.md".
		return (number <= 1 ? slug : $"{slug}-{number}") + Extension;
	}

	/// <summary>Expands đ into dj and decomposes accented letters so their marks can be dropped.</summary>
	static string Decompose(string title)
		=> title.Replace("đ", "dj").Replace("Đ", "Dj").Normalize(NormalizationForm.FormD);
}
