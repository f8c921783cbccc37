using System.Windows;
using Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

/// <summary>
/// Picks any number of tags from a list by ticking them. <see cref="Result"/> holds the ticked
/// tags once the dialog returns true.
/// </summary>
public partial class TagPickerDialog : FluentWindow
{
    private readonly List<TagRow> _rows;

    /// <param name="available">The tags to choose from.</param>
    /// <param name="selected">The tags ticked at the start; one missing from
    /// <paramref name="available"/> is listed too, so it can be kept or dropped.</param>
    public TagPickerDialog(IEnumerable<string> available, IEnumerable<string> selected)
    {
        InitializeComponent();
        // Tags match without case, as everywhere else; the first spelling met is the one shown.
        var selectedTags = selected.ToList();
        var ticked = new HashSet<string>(selectedTags, StringComparer.CurrentCultureIgnoreCase);
        _rows = available.Concat(selectedTags)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Select(tag => new TagRow(tag) { IsChecked = ticked.Contains(tag) })
            .ToList();
        TagList.ItemsSource = _rows;
        EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The ticked tags in list order, valid once the dialog returned true.</summary>
    public IReadOnlyList<string> Result { get; private set; } = [];

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Result = _rows.Where(row => row.IsChecked).Select(row => row.Name).ToList();
        DialogResult = true;
    }

    /// <summary>One tag and whether it is ticked; the check box writes IsChecked.</summary>
    private sealed class TagRow(string name)
    {
        public string Name { get; } = name;
        public bool IsChecked { get; set; }
    }
}
