using System.Collections.Generic;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Rendering;

namespace Zaltavik.App.Editor;

/// <summary>
/// Runs after the highlighting and swaps each of <see cref="EditorHighlighting"/>'s colours for its
/// dark-theme counterpart while <see cref="IsDark"/> is set; text in the editor's own colour is left
/// alone, since that already follows the theme.
/// </summary>
public sealed class DarkThemeColorizer : IVisualLineTransformer
{
    /// <summary>Takes effect on the next redraw of the text view.</summary>
    public bool IsDark { get; set; }

    public void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements)
    {
        if (!IsDark)
            return;

        foreach (var element in elements)
        {
            var properties = element.TextRunProperties;
            if (properties.ForegroundBrush is SolidColorBrush brush && EditorHighlighting.DarkBrushFor(brush.Color) is { } dark)
                properties.SetForegroundBrush(dark);
        }
    }
}
