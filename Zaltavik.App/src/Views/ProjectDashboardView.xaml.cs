/*
 * Lays out the dashboard cards for the current Page and Size. A change to either dependency
 * property calls Rebuild, and so does construction. Rebuild clears both containers and asks
 * DashboardCards.Create for a fresh set of cards. It places them with margins that depend on the
 * size in FullCards or CompactCards, then switches which scroll area, page header and empty
 * message are visible.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Zaltavik.App.Views;

/// <summary>
/// Dashboard host: shows the page's cards either in a vertical stack
/// (full size) or in a separate scrolling panel (compact size).
/// </summary>
public partial class ProjectDashboardView : UserControl
{
    /// <summary>
    /// Any change of tier rebuilds, because the cards must move to the other container and take
    /// other margins.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(
            nameof(Size),
            typeof(DashboardCardSize),
            typeof(ProjectDashboardView),
            new PropertyMetadata(DashboardCardSize.Full, (d, _) => ((ProjectDashboardView)d).Rebuild()));

    public static readonly DependencyProperty PageProperty =
        DependencyProperty.Register(
            nameof(Page),
            typeof(DashboardPage),
            typeof(ProjectDashboardView),
            new PropertyMetadata(DashboardPage.Project, (d, _) => ((ProjectDashboardView)d).Rebuild()));

    public DashboardPage Page
    {
        get => (DashboardPage)GetValue(PageProperty);
        set => SetValue(PageProperty, value);
    }

    /// <summary>
    /// Compact cards get a right gap as well as a bottom one, so cards placed side by side are
    /// spaced apart; full cards stack and need only the bottom gap.
    /// </summary>
    private static readonly Thickness CardMargin = new(0, 0, 12, 12);
    private static readonly Thickness FullCardMargin = new(0, 0, 0, 12);

    public ProjectDashboardView()
    {
        InitializeComponent();
        // Property-changed callbacks fire only on an actual change, so the default Full/Project
        // values would never render without this explicit call.
        Rebuild();
    }

    public DashboardCardSize Size
    {
        get => (DashboardCardSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    private void Rebuild()
    {
        // The first rebuild can run during InitializeComponent (the DP
        // changed callback may fire before named children exist).
        if (FullCards is null)
        {
            return;
        }

        var compact = Size == DashboardCardSize.Compact;
        // Both containers are emptied, so cards from the previous tier do not linger in the
        // now-hidden panel.
        FullCards.Children.Clear();
        CompactCards.Children.Clear();

        IReadOnlyList<FrameworkElement> cards = DashboardCards.Create(Size, Page);
        ProjectHeader.Visibility = Page == DashboardPage.Project
            ? Visibility.Visible : Visibility.Collapsed;
        StartHeader.Visibility = Page == DashboardPage.Start
            ? Visibility.Visible : Visibility.Collapsed;
        var container = compact ? CompactCards : FullCards;
        foreach (var card in cards)
        {
            card.Margin = compact ? CardMargin : FullCardMargin;
            container.Children.Add(card);
        }

        FullScroll.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        CompactScroll.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        // The empty message is shown only on the Project page; an empty Start page shows just its
        // header.
        EmptyText.Visibility = cards.Count == 0 && Page == DashboardPage.Project
            ? Visibility.Visible : Visibility.Collapsed;
    }
}
