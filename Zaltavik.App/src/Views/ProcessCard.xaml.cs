namespace Zaltavik.App.Views;

/// <summary>Dashboard card that follows the dashboard's width tier.</summary>
public partial class ProcessCard : System.Windows.Controls.UserControl
{
    /// <summary>Width tier of the card; <see cref="DashboardCardSize.Full"/> by default.</summary>
    public static readonly System.Windows.DependencyProperty SizeProperty =
        System.Windows.DependencyProperty.Register(
            nameof(Size), typeof(DashboardCardSize), typeof(ProcessCard),
            new System.Windows.PropertyMetadata(DashboardCardSize.Full));

    /// <summary>
    /// Size is only stored here; the card's XAML reads it to pick its layout.
    /// </summary>
    public ProcessCard()
    {
        InitializeComponent();
    }

    public DashboardCardSize Size
    {
        get => (DashboardCardSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }
}
