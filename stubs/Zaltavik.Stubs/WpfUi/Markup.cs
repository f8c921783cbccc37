// Stand-in for the WPF-UI package: the markup extensions the App's XAML uses.
using System.Windows;
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Markup;

/// <summary>
/// <c>{ui:SymbolIcon Flag24}</c>: a new <see cref="SymbolIcon"/> for the named glyph.
/// </summary>
[MarkupExtensionReturnType(typeof(SymbolIcon))]
public class SymbolIconExtension : MarkupExtension
{
    public SymbolIconExtension(SymbolRegular symbol)
    {
        Symbol = symbol;
    }

    [ConstructorArgument("symbol")]
    public SymbolRegular Symbol { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon { Symbol = Symbol };
}

/// <summary>
/// <c>{ui:ThemeResource TextFillColorSecondaryBrush}</c>: a dynamic reference to a theme brush,
/// so it follows the brushes <see cref="Appearance.ApplicationThemeManager.Apply"/> puts in the
/// application resources.
/// </summary>
public class ThemeResourceExtension : DynamicResourceExtension
{
    public ThemeResourceExtension(string resourceKey)
        : base(resourceKey)
    {
    }
}
