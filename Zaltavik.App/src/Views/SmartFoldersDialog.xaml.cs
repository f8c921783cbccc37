/*
 * Builds an editable list of smart folder groups from the settings, where each group can be
 * switched on or off, moved up or down, and given option values. On save, the result is flattened
 * into three public outputs. The constructor turns the groups into rows, and BuildRows recreates
 * every card from those rows. Switch state stays in the controls until CaptureToggles copies it
 * into the rows, so that call must come before any rebuild or readout. Option values are kept per
 * row without the group prefix and get it back on save.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using Zaltavik.Core.Clipboard.SmartFolders;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Settings;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using WpfToggleSwitch = Wpf.Ui.Controls.ToggleSwitch;

namespace Zaltavik.App.Views;

/// <summary>Archiv-Ordner ein-/ausschalten und ordnen.</summary>
public partial class SmartFoldersDialog : FluentWindow
{
    /// <summary>
    /// These three outputs stay empty unless Save_Click runs.
    /// </summary>
    public List<string> Enabled { get; private set; } = new();
    public List<string> Order { get; private set; } = new();
    /// <summary>
    /// Keys are group id, a dot, then the option key, so option "x" of group "abc" becomes "abc.x".
    /// </summary>
    public Dictionary<string, string> Options { get; private set; } = new();

    /// <summary>
    /// Current display order, used both for the move indices and for the saved Order.
    /// </summary>
    private readonly List<Row> _rows = new();
    /// <summary>
    /// Pairs each row with the switch shown for it, and is refilled on every BuildRows so that only
    /// live switches are read back.
    /// </summary>
    private readonly List<(Row Row, WpfToggleSwitch Toggle)> _toggles = new();

    public SmartFoldersDialog(IReadOnlyList<ISmartFolderGroup> groups, AppSettings settings)
    {
        InitializeComponent();

        // Saved ids are matched case-insensitively; ids with no matching group are dropped, and
        // Distinct removes a group listed twice.
        var ordered = settings.SmartFolderOrder
            .Select(id => groups.FirstOrDefault(g => g.Id.Equals(id, System.StringComparison.OrdinalIgnoreCase)))
            .OfType<ISmartFolderGroup>()
            .Distinct()
            .ToList();

        // Groups missing from the saved order follow after it in their given order; Except also
        // yields each of them only once.
        foreach (var group in ordered.Concat(groups.Except(ordered)))
        {
            // Only keys starting with "abc." (ordinal, case-sensitive) belong to group "abc", and
            // they are stored without the prefix, so "abc.x" becomes "x".
            var prefix = group.Id + ".";
            var values = settings.SmartFolderOptions
                .Where(kv => kv.Key.StartsWith(prefix, System.StringComparison.Ordinal))
                .ToDictionary(kv => kv.Key.Substring(prefix.Length), kv => kv.Value);
            _rows.Add(new Row(
                group,
                settings.EnabledSmartFolderGroups.Contains(group.Id, System.StringComparer.OrdinalIgnoreCase),
                values));
        }

        BuildRows();
    }

    private void BuildRows()
    {
        // Both lists are cleared together, so CaptureToggles never reads switches from an earlier
        // build.
        GroupsPanel.Children.Clear();
        _toggles.Clear();

        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            var name = Loc.T(row.Group.NameKey);

            var header = new StackPanel();
            header.Children.Add(new TextBlock
            {
                Text = name,
                Style = (Style)FindResource("BodyText"),
            });
            header.Children.Add(new TextBlock
            {
                Text = Loc.T(row.Group.DescriptionKey),
                Style = (Style)FindResource("CaptionText"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 330,
                HorizontalAlignment = HorizontalAlignment.Left,
            });

            // The switch is not bound to the row; its state reaches row.Enabled only through
            // CaptureToggles.
            var toggle = new WpfToggleSwitch { IsChecked = row.Enabled };
            AutomationProperties.SetName(toggle, name);
            _toggles.Add((row, toggle));

            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The options button appears only for groups that define options.
            if (row.Group.OptionDefinitions.Count > 0)
            {
                var optionsButton = new Button
                {
                    Content = Loc.T("settings.smartOptions"),
                    Margin = new Thickness(0, 0, 12, 0),
                };
                AutomationProperties.SetName(optionsButton, Loc.F("settings.smartOptionsNamed", name));
                optionsButton.Click += (_, _) => EditOptions(row);
                actions.Children.Add(optionsButton);
            }
            // Up is disabled on the first row and down on the last, which keeps the insert index
            // in MoveButton within range.
            actions.Children.Add(MoveButton(SymbolRegular.ChevronUp20, "settings.moveUp", name, i > 0, row, -1));
            actions.Children.Add(MoveButton(SymbolRegular.ChevronDown20, "settings.moveDown", name, i < _rows.Count - 1, row, 1));
            actions.Children.Add(toggle);

            GroupsPanel.Children.Add(new CardControl
            {
                Icon = new SymbolIcon(SymbolRegular.TextBullet20, 14, filled: false),
                Header = header,
                Content = actions,
                Margin = new Thickness(0, 0, 0, 8),
            });
        }
    }

    /// <summary>
    /// Row values are replaced only when the options dialog confirms; cancelling keeps the old
    /// values.
    /// </summary>
    private void EditOptions(Row row)
    {
        var dialog = new SmartFolderOptionsDialog(row.Group, row.Values) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            row.Values = dialog.Result;
        }
    }

    /// <summary>
    /// direction is -1 to move up and +1 to move down.
    /// </summary>
    private Button MoveButton(SymbolRegular symbol, string nameKey, string groupName, bool enabled, Row row, int direction)
    {
        var button = new Button
        {
            Icon = new SymbolIcon(symbol, 14, filled: false),
            IsEnabled = enabled,
            Margin = new Thickness(0, 0, 4, 0),
            ToolTip = Loc.T(nameKey),
        };
        AutomationProperties.SetName(button, Loc.F(nameKey + "Named", groupName));
        button.Click += (_, _) =>
        {
            // Without this capture, switches flipped since the last build would revert to
            // row.Enabled when the cards are rebuilt.
            CaptureToggles();
            // For example, a row at index 2 moving up is removed and then inserted at index 1.
            var index = _rows.IndexOf(row);
            _rows.RemoveAt(index);
            _rows.Insert(index + direction, row);
            BuildRows();
        };
        return button;
    }

    private void CaptureToggles()
    {
        foreach (var (row, toggle) in _toggles)
        {
            row.Enabled = toggle.IsChecked == true;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        CaptureToggles();
        // Enabled and Order both follow the display order as it is after any moves.
        Enabled = _rows.Where(r => r.Enabled).Select(r => r.Group.Id).ToList();
        Order = _rows.Select(r => r.Group.Id).ToList();
        // The group prefix is put back, so option "x" of group "abc" is saved as "abc.x".
        Options = _rows.SelectMany(r => r.Values.Select(kv => (r.Group.Id + "." + kv.Key, kv.Value)))
            .ToDictionary(x => x.Item1, x => x.Item2);
        DialogResult = true;
    }

    /// <summary>
    /// Cancel leaves Enabled, Order and Options empty.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Anzeigezeile: Auswahl, Ordnung und Optionswerte sind veränderlich.</summary>
    private sealed class Row
    {
        public Row(ISmartFolderGroup group, bool enabled, Dictionary<string, string> values)
        {
            Group = group;
            Enabled = enabled;
            Values = values;
        }

        public ISmartFolderGroup Group { get; }
        public bool Enabled { get; set; }
        public Dictionary<string, string> Values { get; set; }
    }
}
