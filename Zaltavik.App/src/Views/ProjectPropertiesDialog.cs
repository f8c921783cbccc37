/*
 * Collects a project's name, description, recycle-bin and history flags, and an ordered set of
 * enabled document kinds, then returns an updated copy of the project info it was given. Ask
 * builds the dialog and shows it modally. The constructor fills the fields and creates one
 * checkbox per kind. BuildKindRows lays those checkboxes out in _order, and Move reorders _order
 * and rebuilds the rows. Ok_Click turns the checkboxes and the order into Result.
 */
using Zaltavik.Core.Localization;
using Zaltavik.Core.Storage;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using Grid = System.Windows.Controls.Grid;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Zaltavik.App.Views;

/// <summary>
/// The project properties dialog, shared by "New Project" and
/// "Project Properties" (existing project). When the project was newly created,
/// all default kinds are enabled.
/// </summary>
public partial class ProjectPropertiesDialog : FluentWindow
{
    private readonly ProjectInfo _initial;
    /// <summary>
    /// One checkbox per kind, created once in the constructor and reused by every rebuild, so
    /// checked state survives reordering.
    /// </summary>
    private readonly Dictionary<DocumentKind, CheckBox> _kindBoxes = new();
    /// <summary>
    /// Current presentation order. Move edits it, and Ok_Click stores each kind's index in it as
    /// that kind's Order.
    /// </summary>
    private readonly List<DocumentKind> _order;

    private ProjectPropertiesDialog(string title, ProjectInfo initial, bool isNew)
    {
        InitializeComponent();
        Title = title;
        NameBox.Text = initial.Name;
        DescriptionBox.Text = initial.Description;
        RecycleBinBox.IsChecked = initial.RecycleBinEnabled;
        HistoryBox.IsChecked = initial.HistoryEnabled;
        // Kept so Ok_Click can copy its untouched fields and kind settings into the result.
        _initial = initial;

        _order = ProjectKinds.InOrder(initial).ToList();
        foreach (var kind in _order)
        {
            var setting = ProjectKinds.SettingOf(initial, kind);

            var content = new StackPanel();
            // The title uses the stored label unless it is empty or whitespace, in which case it
            // falls back to the localized kind name; the caption is localized from the same key
            // plus ".desc".
            content.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(setting?.Label) ? Loc.T(DocumentKinds.LabelKey(kind)) : setting.Label,
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.SemiBold
            });
            content.Children.Add(new TextBlock
            {
                Text = Loc.T($"{DocumentKinds.LabelKey(kind)}.desc"),
                Style = (System.Windows.Style)FindResource("CaptionText"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            });

            // A new project starts with every kind checked; an existing one checks a kind only if
            // it has a stored setting that is enabled.
            _kindBoxes[kind] = new CheckBox
            {
                Content = content,
                IsChecked = isNew || (setting != null && setting.Enabled),
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
        }
        BuildKindRows();

        // Focusing waits for Loaded, so the name text is selected once the window is actually
        // shown.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    /// <summary>Rebuilds the kind rows in the current presentation order, each with ▲/▼ to move it.</summary>
    private void BuildKindRows()
    {
        KindsPanel.Children.Clear();
        for (var i = 0; i < _order.Count; i++)
        {
            var index = i;
            var kind = _order[index];

            var gd = new Grid { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            gd.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            gd.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gd.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            gd.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var number = new TextBlock { Text = (index + 1).ToString(), FontSize = 16, VerticalAlignment = System.Windows.VerticalAlignment.Top, Opacity = 0.8 };
            var box = _kindBoxes[kind];
            Grid.SetColumn(box, 1);

            // Up is disabled on the first row and down on the last. The handlers capture the kind,
            // not the index, so Move looks up its current position.
            var up = ArrowButton(SymbolRegular.ArrowUp24, "project.kindMoveUp", index > 0,
                () => Move(kind, -1));
            var down = ArrowButton(SymbolRegular.ArrowDown24, "project.kindMoveDown", index < _order.Count - 1,
                () => Move(kind, +1));
            Grid.SetColumn(up, 2);
            Grid.SetColumn(down, 3);

            // The checkbox may already have a previous parent — detach it first.
            if (box.Parent is System.Windows.Controls.Panel parent) parent.Children.Remove(box);

            // A WPF element can have only one logical parent, so adding a checkbox still held by
            // the old grid would throw.
            gd.Children.Add(number);
            gd.Children.Add(box);
            gd.Children.Add(up);
            gd.Children.Add(down);
            KindsPanel.Children.Add(gd);
        }
    }

    private static Button ArrowButton(SymbolRegular symbol, string toolTipKey, bool enabled, Action click)
    {
        var b = new Button
        {
            Icon = new SymbolIcon(symbol, 14, filled: false),
            ToolTip = Loc.T(toolTipKey),
            IsEnabled = enabled,
            Padding = new System.Windows.Thickness(6),
            Margin = new System.Windows.Thickness(2, 0, 0, 0),
            Appearance = ControlAppearance.Transparent
        };
        b.Click += (_, _) => click();
        return b;
    }

    private void Move(DocumentKind kind, int delta)
    {
        // Example: with order A, B, C, Move(C, -1) gives from 2 and to 1; removing C and inserting
        // it at 1 yields A, C, B. A step past either end returns without change.
        var from = _order.IndexOf(kind);
        var to = from + delta;
        if (to < 0 || to >= _order.Count) return;
        _order.RemoveAt(from);
        _order.Insert(to, kind);
        BuildKindRows();
    }

    /// <summary>The project info result; null if the user cancelled.</summary>
    private ProjectInfo? Result { get; set; }

    public static ProjectInfo? Ask(Window owner, ProjectInfo initial, bool isNew)
    {
        var dlg = new ProjectPropertiesDialog(
            Loc.T(isNew ? "menu.newProject" : "project.properties"), initial, isNew) { Owner = owner };
        // Result is returned only when Ok_Click has set DialogResult to true; cancelling or
        // closing the window gives null.
        return dlg.ShowDialog() == true ? dlg.Result : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // An empty or whitespace-only name keeps the dialog open and puts focus back in the name
        // box.
        if (name.Length == 0)
        {
            NameBox.Focus();
            return;
        }

        // Starts from a case-insensitive copy of the existing kind settings, so kinds not in
        // _order and the other fields of each setting are kept.
        var kinds = new Dictionary<string, ProjectKindSetting>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in _initial.Kinds ?? new Dictionary<string, ProjectKindSetting>()) kinds[pair.Key] = pair.Value;
        for (var i = 0; i < _order.Count; i++)
        {
            var key = DocumentKinds.Key(_order[i]);
            // A kind with no stored setting gets a disabled one with null remaining fields; only
            // Enabled and Order are overwritten. For example, the second kind in _order gets Order
            // 1.
            kinds[key] = (kinds.GetValueOrDefault(key) ?? new ProjectKindSetting(false, null, null, null)) with
            {
                Enabled = _kindBoxes[_order[i]].IsChecked == true,
                Order = i
            };
        }
        // The record copy keeps every other field of the initial project.
        Result = _initial with
        {
            Name = name,
            Description = DescriptionBox.Text.Trim(),
            Kinds = kinds,
            RecycleBin = RecycleBinBox.IsChecked == true,
            History = HistoryBox.IsChecked == true
        };
        // Setting DialogResult closes the modal window and makes ShowDialog in Ask return true.
        DialogResult = true;
    }
}
