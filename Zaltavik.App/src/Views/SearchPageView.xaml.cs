/*
 * Code-behind for a search page: it tells the view model when the page is shown or hidden and
 * focuses the query box once shown, switches the grid between side-by-side and stacked layouts as
 * the root resizes, runs a tag picker dialog and hands back its choice, and opens the selected
 * result on double-click or Enter. Each handler reads the view model from DataContext and does
 * nothing if it is not a SearchPageViewModel.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Zaltavik.App.ViewModels;

namespace Zaltavik.App.Views;

public partial class SearchPageView : UserControl
{
    private const double StackedMaxWidth = 760;

    /// <summary>
    /// Null until the first resize, so the first SizeChanged always applies a layout; after that it
    /// holds the last applied mode, and the grid is only rewritten when the mode flips.
    /// </summary>
    private bool? _stacked;

    public SearchPageView()
    {
        InitializeComponent();
    }

    private void OnIsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is SearchPageViewModel viewModel)
        {
            // Called on both transitions, so hiding the page deactivates the view model as well as
            // showing it activates.
            viewModel.SetActive(IsVisible);
        }

        if (IsVisible)
        {
            // The navigation hasn't focused us yet at IsVisibleChanged time. Dispatch after the
            // page is laid out and interactive.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new System.Func<bool>(() => QueryBox.Focus()));
        }
    }

    private void Root_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        // The panel is narrow (or tall) relative to its width: stack criteria over results, so
        // the editor gets the width. Wide panels keep the side-by-side split.
        var stacked =
            Root.ActualWidth < StackedMaxWidth || Root.ActualHeight >= Root.ActualWidth;

        // Example: 900×600 stays side by side; 700×400 stacks because it is under 760 wide;
        // 900×1000 stacks because the height reaches the width.
        if (stacked == _stacked)
        {
            return;
        }

        _stacked = stacked;
        CriteriaColumn.MinWidth = stacked ? 0 : 260;
        CriteriaColumn.Width = stacked
            ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
            : new System.Windows.GridLength(330);
        ResultsColumn.MinWidth = stacked ? 0 : 240;
        ResultsColumn.Width = stacked
            ? new System.Windows.GridLength(0)
            : new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
        // Stacked rows share the height 2:3, so 500 px gives criteria 200 and results 300; in wide
        // mode the results row is zero and the results panel sits in the second column instead.
        CriteriaRow.Height = stacked
            ? new System.Windows.GridLength(2, System.Windows.GridUnitType.Star)
            : new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
        ResultsRow.Height = stacked
            ? new System.Windows.GridLength(3, System.Windows.GridUnitType.Star)
            : new System.Windows.GridLength(0);
        Grid.SetRow(CriteriaPanel, 0);
        Grid.SetColumn(CriteriaPanel, 0);
        Grid.SetRow(ResultsPanel, stacked ? 1 : 0);
        Grid.SetColumn(ResultsPanel, stacked ? 0 : 1);
        Grid.SetColumnSpan(ResultsPanel, 1);
        // The divider line moves from the right edge to the bottom edge so it always lies between
        // the two panels.
        CriteriaPanel.BorderThickness = stacked
            ? new System.Windows.Thickness(0, 0, 0, 1)
            : new System.Windows.Thickness(0, 0, 1, 0);
    }

    private void ChooseTags_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not SearchPageViewModel viewModel)
        {
            return;
        }

        // The dialog receives every tag name plus the currently selected names as its starting
        // selection.
        var dialog = new TagPickerDialog(
            viewModel.Tags.Select(t => t.Name),
            viewModel.Tags.Where(t => t.IsSelected).Select(t => t.Name))
        {
            Owner = System.Windows.Window.GetWindow(this),
        };

        // Only an accepted dialog changes the selection; cancelling or closing leaves the tags as
        // they were.
        if (dialog.ShowDialog() == true)
        {
            viewModel.SetSelectedTags(dialog.Result);
        }
    }

    private void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking the row body opens it; a double-click on empty list space does not.
        if (e.OriginalSource is System.Windows.DependencyObject source &&
            ItemsControl.ContainerFromElement(ResultList, source) is ListBoxItem)
        {
            Open();
        }
    }

    private void ResultList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter on the selected row opens it too.
        if (e.Key == Key.Enter)
        {
            // Marked handled before opening so the ListBox does not also process this Enter.
            e.Handled = true;
            Open();
        }
    }

    private void Open()
    {
        if (DataContext is SearchPageViewModel viewModel)
        {
            // A null is passed when no row is selected or the selected item is not a
            // SearchResultRow.
            viewModel.Open(ResultList.SelectedItem as SearchResultRow);
        }
    }
}
