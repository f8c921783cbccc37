namespace Zaltavik.Core.Clipboard;

/// <summary>
/// Which applications may send clipboard text to the monitor, decided by process
/// name - never by window title, which carries document names and links.
/// </summary>
/// <remarks>
/// Makes no capture decision itself: <see cref="IsCaptured"/> only answers which
/// clipboards are eligible.
/// </remarks>
public sealed class CapturedApps
{
    /// <summary>
    /// When <see langword="true"/>, only the executables given to <see cref="Set"/>
    /// are captured. When <see langword="false"/> - the default - every
    /// application is captured.
    /// </summary>
    public bool OnlySelected { get; set; }

    /// <summary>Replaces the captured set with the normalized members of <paramref name="entries"/>.</summary>
    public void Set(IEnumerable<string> entries) =>
        _names = new HashSet<string>(Normalize(entries), StringComparer.OrdinalIgnoreCase);

    /// <summary>True when a clipboard write from this application should be captured.</summary>
    public bool IsCaptured(string? executableName) =>
        OnlySelected
            ? !string.IsNullOrWhiteSpace(executableName) && _names.Contains(executableName.Trim())
            : true;

    /// <summary>Trims, de-quotes, defaults the extension, drops duplicates and rejects nothing else.</summary>
    public static List<string> Normalize(IEnumerable<string> entries)
    {
        var normalized = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            // Outer quotes are stripped after trimming, so quotes from a pasted path leave only
            // the name.
            var name = entry.Trim().Trim('"');
            if (name.Length == 0)
                continue;

            // A name with any extension keeps it; only bare names get ".exe".
            if (!Path.HasExtension(name))
                name += ".exe";

            if (seen.Add(name))
                normalized.Add(name);
        }

        return normalized;
    }

    /// <summary>
    /// Starts empty, so switching OnlySelected on before Set captures nothing.
    /// </summary>
    private HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);
}
