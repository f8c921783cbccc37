using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

/// <summary>
/// The dashboard's card registry: the single place that decides which cards
/// exist and in what order they are laid out. Adding a feature means creating a
/// card and registering it here — the placement logic never changes.
/// </summary>
public static class DashboardCards
{
    /// <summary>
    /// The strip's cards in display order. <paramref name="page"/> tailors the
    /// shelf: Project are this project's documents and linked processes, Start are the
    /// things worth coming back to — recent projects and the start actions.
    /// </summary>
    public static IReadOnlyList<FrameworkElement> Create(
        DashboardCardSize size,
        DashboardPage page = DashboardPage.Project)
    {
        // Start has its own composite layout and ignores the Project cards entirely.
        if (page == DashboardPage.Start) return CreateStart(size);

        FrameworkElement process = new ProcessCard { Size = size };
        // Documents appear only at Full size; any smaller size yields just the process card.
        FrameworkElement[] extraBoards = size == DashboardCardSize.Full
            ? [new DocumentsCard { Size = size }]
            : [];
        return [process, .. extraBoards];
    }

    private static IReadOnlyList<FrameworkElement> CreateStart(DashboardCardSize size) =>
        [StartLayout(size)];

    /// <summary>
    /// Projects fill the row, the start actions keep their minimum width on the
    /// right. This stays a registry shape: pages may choose composite layouts such as this
    /// one without changing the register-and-arrange contract.
    /// </summary>
    private static FrameworkElement StartLayout(DashboardCardSize size)
    {
        // The first column takes the remaining width (star), the second sizes to the fixed-width
        // actions card.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var projects = new ProjectsCard { Size = size };

        // Fixed 260 width and a 12 left margin keep the actions column at 272 total beside the
        // projects.
        var actions = new StartActionsCard
        {
            Size = size,
            Width = 260,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 0, 0, 0),
        };
        Grid.SetColumn(actions, 1);

        grid.Children.Add(projects);
        grid.Children.Add(actions);
        return grid;
    }
}
