using System.Diagnostics;
using System.IO;

namespace Zaltavik.App.ViewModels;

/// <summary>
/// Opens the place a handed-off document went ("out to"), when that place is one the shell can
/// open safely: a web or mail address, or an existing folder. Any other text (a person, a team)
/// is only shown.
/// </summary>
public static class OutToOpener
{
    public static bool CanOpen(string outTo) => Target(outTo) is not null;

    public static void Open(string outTo)
    {
        // UseShellExecute hands the address to its registered handler and a folder to Explorer.
        if (Target(outTo) is { } target)
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }

    /// <summary>
    /// The address or folder to open, or null. Files are never opened, so an executable named as
    /// the place cannot be started from here.
    /// </summary>
    private static string? Target(string outTo)
    {
        var text = outTo.Trim();
        if (text.Length == 0)
            return null;
        if (Path.IsPathFullyQualified(text))
            return Directory.Exists(text) ? text : null;
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "mailto"
            ? uri.AbsoluteUri
            : null;
    }
}
