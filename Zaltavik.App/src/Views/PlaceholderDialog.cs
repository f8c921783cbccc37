using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zaltavik.Core.Localization;
using Wpf.Ui.Controls;
using TextBox = System.Windows.Controls.TextBox;

namespace Zaltavik.App.Views;

/// <summary>
/// Asks for a snippet's placeholder values as one small form, one field per
/// placeholder name. Returns the value per name, or null when cancelled.
/// </summary>
public partial class PlaceholderDialog : FluentWindow
{
    private readonly List<Field> _fields;

    /// <param name="names">The distinct placeholder names, in order.</param>
    /// <param name="remembered">
    /// Previously used value per name; each field pre-fills from here.
    /// </param>
    private PlaceholderDialog(
        IReadOnlyList<string> names,
        IReadOnlyDictionary<string, string> remembered)
    {
        InitializeComponent();

        // Names are expected to be distinct; a repeated name would make the ToDictionary in Ask
        // throw on the duplicate key.
        _fields = names
            .Select(name => new Field
            {
                Name = name,
                Value = remembered.GetValueOrDefault(name, string.Empty),
            })
            .ToList();

        // The list binds directly to the Field objects, so edits in the form write back into Value
        // and Ask reads them from the same instances.
        FieldList.ItemsSource = _fields;

        Loaded += (_, _) =>
        {
            // Activate runs before focusing, so the first field can take keyboard focus.
            Activate();

            // Focus the first field with its contents selected, so typing
            // replaces the pre-filled value.
            FieldList.UpdateLayout();
            // UpdateLayout forces the item containers to be generated first; without it the visual
            // tree can still be empty at Loaded and no TextBox is found.
            if (FindFirstTextBox(FieldList) is { } first)
            {
                first.Focus();
                first.SelectAll();
            }
        };
    }

    /// <returns>The value per name, or null when cancelled.</returns>
    public static IReadOnlyDictionary<string, string>? Ask(
        IReadOnlyList<string> names,
        IReadOnlyDictionary<string, string> remembered)
    {
        var dialog = new PlaceholderDialog(names, remembered);
        // Anything other than true counts as cancel, including closing the window, which leaves
        // DialogResult null.
        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        // An empty names list yields an empty dictionary rather than null, so only a cancel
        // returns null.
        return dialog._fields.ToDictionary(field => field.Name, field => field.Value);
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>
    /// Depth-first walk over the visual tree that returns the first TextBox met in child order,
    /// which is the first field's box. It does not descend into a TextBox's own template.
    /// </summary>
    private static TextBox? FindFirstTextBox(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is TextBox box)
            {
                return box;
            }

            if (FindFirstTextBox(child) is { } nested)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// One placeholder name and its current value; <see cref="Ask"/> reads
    /// `Value` off each field.
    /// </summary>
    public sealed class Field
    {
        public required string Name { get; init; }
        /// <summary>
        /// Starts empty so a name with no remembered value shows a blank field.
        /// </summary>
        public string Value { get; set; } = string.Empty;
    }
}
