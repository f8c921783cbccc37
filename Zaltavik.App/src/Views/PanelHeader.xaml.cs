using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

/// <summary>
/// Titles the sidebar panels so they read as tools of the workspace, not stacks of settings.
/// </summary>
public partial class PanelHeader : UserControl
{
    /// <summary>
    /// Each property callback writes straight to the named child, so values set in XAML reach the
    /// template without bindings.
    /// </summary>
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(PanelHeader),
        new PropertyMetadata(SymbolRegular.Info24,
            (d, e) => ((PanelHeader)d).Icon.Symbol = (SymbolRegular)e.NewValue));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(PanelHeader),
        new PropertyMetadata(string.Empty,
            (d, e) => ((PanelHeader)d).TitleBlock.Text = (string)e.NewValue));

    /// <summary>
    /// Gray by default, so a panel that sets nothing stays quiet and only the feature sidebars color themselves.
    /// </summary>
    public static readonly DependencyProperty AccentProperty = DependencyProperty.Register(
        nameof(Accent), typeof(Color), typeof(PanelHeader),
        new PropertyMetadata(Colors.Gray, (d, e) => ((PanelHeader)d).ApplyAccent((Color)e.NewValue)));

    public PanelHeader()
    {
        InitializeComponent();
        // The callback runs only when the value changes, so an instance that keeps the default
        // gray would otherwise never get its icon color and background.
        ApplyAccent(Accent);
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public Color Accent
    {
        get => (Color)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    /// <summary>
    /// A single line of state under the title; empty hides it.
    /// </summary>
    public string Status
    {
        // A plain property over the text block, not a dependency property, so it cannot be bound
        // or styled.
        get => StatusBlock.Text;
        set
        {
            StatusBlock.Text = value;
            StatusBlock.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Swaps the glyph at runtime, for panels whose mark tracks a state.
    /// </summary>
    public void SetSymbol(SymbolRegular symbol) => Symbol = symbol;

    /// <summary>
    /// Shows or hides the small badge; hidden by default because most panels have no state to report.
    /// </summary>
    public void SetPill(string? text, bool on)
    {
        // Null hides the badge and leaves its previous text and colors in place; an empty string
        // still shows an empty badge.
        Pill.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        if (text is null)
        {
            return;
        }

        PillText.Text = text;
        // The badge colors are fixed: green when on, gray when off, whatever the accent.
        Pill.Background = Frozen(on
            ? Color.FromRgb(0xE2, 0xF5, 0xEA)
            : Color.FromRgb(0xEC, 0xEC, 0xEC));
        PillText.Foreground = Frozen(on
            ? Color.FromRgb(0x16, 0x79, 0x4A)
            : Color.FromRgb(0x5F, 0x5F, 0x5F));
    }

    private void ApplyAccent(Color accent)
    {
        Icon.Foreground = Frozen(accent);
        // The tint fades from 0x26 alpha (about 15%) to 0x08 (about 3%) of the accent along a
        // 45-degree line, so any accent stays a light wash behind the text.
        var gradient = new LinearGradientBrush(
            Color.FromArgb(0x26, accent.R, accent.G, accent.B),
            Color.FromArgb(0x08, accent.R, accent.G, accent.B),
            45);
        // Frozen brushes are read-only and can be shared freely; a new one is built for every
        // accent change.
        gradient.Freeze();
        Root.Background = gradient;
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
