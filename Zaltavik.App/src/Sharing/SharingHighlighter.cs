using Zaltavik.App.Editor;

namespace Zaltavik.App.Sharing;

/// <summary>
/// Highlights a shared snippet to HTML through <see cref="EditorHighlighting.HighlightToHtml"/>, the same
/// highlighting the editor uses. Calls are serialised under one lock.
/// </summary>
public static class SharingHighlighter
{
    private static readonly object Gate = new();

    /// <summary>The snippet as HTML spans.</summary>
    public static string Highlight(string language, string code)
    {
        // The lock makes shared pages, which arrive on worker threads, use the highlighter one
        // call at a time.
        lock (Gate)
            return EditorHighlighting.HighlightToHtml(language, code, isDark: false);
    }
}
