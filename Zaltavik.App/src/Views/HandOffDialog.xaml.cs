namespace Zaltavik.App.Views;

using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using System.Windows;

/// <summary>
/// "Hand off to another agent/tool": who the task is for, where it will be done, and whether to come
/// back to the note at the end. Both words are free text but suggest known values to reuse.
/// </summary>
public partial class HandOffDialog : Wpf.Ui.Controls.FluentWindow
{
    private HandOffDialog(HandOff? current, IEnumerable<string> purposes, IEnumerable<string> places)
    {
        this.InitializeComponent();
        this.Title = Loc.T("handOff.title");
        // Copied to lists so the suggestion sequences are enumerated only once.
        this.ForBox.ItemsSource = purposes.ToList();
        this.ToBox.ItemsSource = places.ToList();
        if (current is not null)
        {
            // Null parts of an earlier hand-off show as empty boxes.
            this.ForBox.Text = current.For ?? string.Empty;
            this.ToBox.Text = current.To ?? string.Empty;
            this.ReturnBox.IsChecked = current.ExpectReturn;
        }
        // Focus waits for Loaded, because the box can't take focus before the window is shown.
        this.Loaded += (_, _) => this.ForBox.Focus();
    }

    /// <summary>The hand-off; null if cancelled.</summary>
    private HandOff? Result { get; set; }

    public static HandOff? Ask(Window owner, HandOff? current, IEnumerable<string> purposes,
        IEnumerable<string> places)
    {
        HandOffDialog dialog = new(current, purposes, places) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Both texts are trimmed, so a blank entry is stored as an empty string rather than null.
        this.Result = new HandOff(this.ForBox.Text.Trim(), this.ToBox.Text.Trim(), this.ReturnBox.IsChecked == true);
        this.DialogResult = true;
    }
}
