using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

/// <summary>
/// A dashboard tile: an accent icon, a title and the card's own content. The
/// <see cref="Size"/> dependency property travels to every feature's card, so a
/// new card template can adapt to the strip's size without promising anything.
/// </summary>
public sealed class DashboardCard : ContentControl
{
    /// <summary>
    /// Frozen so the shared default brush can be used as metadata default by every card and across
    /// threads.
    /// </summary>
    private static readonly Brush DefaultAccent = Frozen(Color.FromRgb(47, 124, 246));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(DashboardCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(DashboardCard),
            new PropertyMetadata(SymbolRegular.Grid24));

    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(DashboardCard),
            new PropertyMetadata(DefaultAccent));

    /// <summary>
    /// Defaults to Full; callers set it before the card is placed.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(DashboardCardSize), typeof(DashboardCard),
            new PropertyMetadata(DashboardCardSize.Full));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    public Brush Accent
    {
        get => (Brush)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public DashboardCardSize Size
    {
        get => (DashboardCardSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>
    /// A frozen brush cannot change afterwards, so one instance is never altered by one card under
    /// another.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
