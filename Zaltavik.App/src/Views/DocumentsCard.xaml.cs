using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zaltavik.App.ViewModels;

namespace Zaltavik.App.Views;

/// <summary>
/// The documents' card: pinned first, then the most recently opened, at the
/// strip's current tile size.
/// </summary>
public partial class DocumentsCard : System.Windows.Controls.UserControl
{
    public DocumentsCard()
    {
        InitializeComponent();
    }

    /// <summary>Double-click opens the item — the keyboard-Enter job for a pointer.</summary>
    private void Card_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Single clicks pass through untouched so selection and normal button behaviour still
        // apply.
        if (e.ClickCount != 2) return;
        if (sender is FrameworkElement { DataContext: BoardCardItem item })
        {
            item.Open.Execute(null);
            // Marks the event handled so the second click does not also reach the tile's own
            // handlers.
            e.Handled = true;
        }
    }

    /// <summary>
    /// A right-click opens the card's action menu and selects the card, so keyboard
    /// Delete/Ctrl+O/Ctrl+Shift+O act on what the menu names. Handled here explicitly:
    /// the Buttons' default context menu would otherwise win the bubble.
    /// </summary>
    private void Card_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: BoardCardItem item }) return;
        // Without a MainWindow host the event stays unhandled and the default menu behaviour
        // applies.
        if (Window.GetWindow(this) is not MainWindow window) return;

        // Handled before selecting so the default context menu is suppressed even if selection or
        // showing the menu throws.
        e.Handled = true;
        // Selection happens before the menu opens so the keyboard shortcuts target the same item
        // the menu names.
        item.Select.Execute(null);
        window.ShowCardMenu(item.Item, (FrameworkElement)sender);
    }

    /// <summary>
    /// How large the tiles draw — the dashboard strip's current size. Set before the
    /// card joins the strip.
    /// </summary>
    public DashboardCardSize Size
    {
        get => (DashboardCardSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>
    /// Defaults to Full, matching DashboardCard, so an unset card draws at the largest tile size.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(DashboardCardSize), typeof(DocumentsCard),
            new PropertyMetadata(DashboardCardSize.Full));
}
