using System.Globalization;

namespace Zaltavik.Core.Search;

/// <summary>
/// A culture-aware comparer that orders embedded number runs by value rather than character by character, so "RULE-2" sorts before "RULE-10". Non-numeric text compares with the current culture, ignoring case.
/// </summary>
public sealed class NaturalStringComparer : IComparer<string>
{
    public static NaturalStringComparer Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        // Nulls sort first; identical references short-circuit before any culture lookup.
        if (ReferenceEquals(x, y))
            return 0;
        if (x is null)
            return -1;
        if (y is null)
            return 1;

        var i = 0;
        var j = 0;
        var culture = CultureInfo.CurrentCulture.CompareInfo;

        while (i < x.Length && j < y.Length)
        {
            // When both sides are at a digit, whole digit runs are consumed on each side before
            // comparing, so "RULE-2" vs "RULE-10" compares 2 with 10.
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                var iStart = i;
                var jStart = j;
                while (i < x.Length && char.IsAsciiDigit(x[i]))
                    i++;
                while (j < y.Length && char.IsAsciiDigit(y[j]))
                    j++;

                // Compare digit runs by value: strip leading zeros, then by length, then digit by digit.
                var xRun = x.AsSpan(iStart, i - iStart).TrimStart('0');
                var yRun = y.AsSpan(jStart, j - jStart).TrimStart('0');
                // After trimming leading zeros, a shorter run is a smaller number, so "007" and
                // "7" tie here while "12" beats "9" on length alone; no numeric parse means no
                // overflow on long runs.
                if (xRun.Length != yRun.Length)
                    return xRun.Length < yRun.Length ? -1 : 1;

                var numeric = xRun.CompareTo(yRun, StringComparison.Ordinal);
                if (numeric != 0)
                    return numeric;
            }
            else
            {
                var xStart = i;
                var yStart = j;
                while (i < x.Length && !char.IsAsciiDigit(x[i]))
                    i++;
                while (j < y.Length && !char.IsAsciiDigit(y[j]))
                    j++;

                var text = culture.Compare(x.AsSpan(xStart, i - xStart), y.AsSpan(yStart, j - yStart), CompareOptions.IgnoreCase);
                if (text != 0)
                    return text;
            }
        }

        // One string ran out first: the one with less left over sorts first; if both ended
        // together, a full culture compare breaks ties such as "a07" vs "a7".
        var remaining = (x.Length - i).CompareTo(y.Length - j);
        return remaining != 0 ? remaining : string.Compare(x, y, StringComparison.CurrentCultureIgnoreCase);
    }
}
