/*
 * Modal window that lists the given maintenance rows, keeps a running count of the checked items,
 * and reports whether the user pressed Run. Callers go through the static Ask method, which builds
 * the window, shows it and reads the permanent choice afterwards. Each row's selection changes
 * refresh the counter and the Run button. Each row's day changes call back into the caller's
 * reload function so the row can be refilled.
 */
using System.Windows;
using System.Windows.Controls;
using Zaltavik.Core.Localization;
using Wpf.Ui.Controls;
using CheckBox = System.Windows.Controls.CheckBox;

namespace Zaltavik.App.Views;

public partial class MaintenanceDialog : FluentWindow
{
    /// <summary>
    /// Optional callback that refills a row after its day threshold changes; when null, day edits
    /// only change the value.
    /// </summary>
    private readonly Func<MaintenanceRow, Task>? _reload;

    /// <summary>
    /// Rows and DataContext are assigned before InitializeComponent, so the XAML bindings find the
    /// row list as soon as they are created.
    /// </summary>
    private MaintenanceDialog(string hint, IReadOnlyList<MaintenanceRow> rows, Func<MaintenanceRow, Task>? reload, bool showPermanent, bool binEnabled)
    {
        Rows = rows;
        _reload = reload;
        DataContext = this;
        InitializeComponent();
        Title = Loc.T("maintenance.title");
        HintText.Text = hint;
        // When showPermanent is set, exactly one of the checkbox and the no-bin notice is visible,
        // depending on binEnabled; otherwise both stay collapsed.
        PermanentBox.Visibility = showPermanent && binEnabled ? Visibility.Visible : Visibility.Collapsed;
        NoBinText.Visibility = showPermanent && !binEnabled ? Visibility.Visible : Visibility.Collapsed;
        foreach (var row in rows)
        {
            row.SelectionChanged += (_, _) => UpdateSelected();
            // The async lambda is an event handler, so the reload runs without the event raiser
            // awaiting it.
            row.DaysChanged += async (_, _) => await ReloadAsync(row);
        }

        // Sets the initial count and Run button state for items that start out preselected.
        UpdateSelected();
    }

    public IReadOnlyList<MaintenanceRow> Rows { get; }
    private bool Permanent => PermanentBox.IsChecked == true;

    // Shows the dialog; permanent is true when the "unwiederbringlich" checkbox is ticked
    // or, where it applies, no recycle bin is available.
    public static bool Ask(Window owner, string hint, IReadOnlyList<MaintenanceRow> rows, Func<MaintenanceRow, Task>? reload, bool showPermanent, bool binEnabled, out bool permanent)
    {
        var dialog = new MaintenanceDialog(hint, rows, reload, showPermanent, binEnabled) { Owner = owner };
        var confirmed = dialog.ShowDialog() == true;
        // When showPermanent is false this is always false; with no bin it is true whatever the
        // checkbox holds.
        permanent = showPermanent && (!binEnabled || dialog.Permanent);
        return confirmed;
    }

    private async Task ReloadAsync(MaintenanceRow row)
    {
        if (_reload is not null)
        {
            await _reload(row);
        }
    }

    private void UpdateSelected()
    {
        // Counts checked items across all rows; for example, 2 checked in one row and 3 in another
        // gives 5.
        var selected = Rows.Sum(r => r.Selected.Count());
        SelectedText.Text = Loc.F("maintenance.selected", selected);
        RunButton.IsEnabled = selected > 0;
    }

    private void Permanent_Changed(object sender, RoutedEventArgs e) => UpdateSelected();

    /// <summary>
    /// Setting DialogResult closes the modal window, which makes ShowDialog return true in Ask.
    /// </summary>
    private void Run_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
