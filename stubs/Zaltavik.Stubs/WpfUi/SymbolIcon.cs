// Stand-in for the WPF-UI package: the icon element. No icon font is shipped; the glyph is drawn
// from whatever icon font the system has.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// Shows one <see cref="SymbolRegular"/> glyph as the character of its code point. FontSize and
/// Foreground come from the Control base and reach the glyph by inheritance.
/// </summary>
public class SymbolIcon : Control
{
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new FrameworkPropertyMetadata(default(SymbolRegular), (d, e) => ((SymbolIcon)d).ShowGlyph()));

    private readonly TextBlock _glyph = new() { FontFamily = IconFont };

    static SymbolIcon()
    {
        // Its own style key, so no theme template is looked up for it.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SymbolIcon), new FrameworkPropertyMetadata(typeof(SymbolIcon)));
    }

    public SymbolIcon()
    {
        AddVisualChild(_glyph);
        ShowGlyph();
    }

    /// <summary>
    /// The stand-in has one glyph font, so <paramref name="filled"/> changes nothing.
    /// </summary>
    public SymbolIcon(SymbolRegular symbol, double fontSize, bool filled)
        : this()
    {
        Symbol = symbol;
        FontSize = fontSize;
    }

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _glyph;
    protected override Size MeasureOverride(Size constraint) { _glyph.Measure(constraint); return _glyph.DesiredSize; }
    protected override Size ArrangeOverride(Size arrangeBounds) { _glyph.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }

    private void ShowGlyph() => _glyph.Text = ((char)(int)Symbol).ToString();
}
