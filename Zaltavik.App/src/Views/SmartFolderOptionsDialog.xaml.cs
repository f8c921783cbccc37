/*
 * Builds a settings form at runtime from a smart folder group's option definitions. Each option
 * becomes a labelled row holding a toggle, a number text box or a combo box. Every option and its
 * control are kept in _controls, so Save_Click can read them back in the order they were added.
 * Save checks each number against the option's Min and Max and stops at the first bad one with a
 * message. Otherwise it fills Result and closes with true; writing the settings back is left to
 * the caller.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Zaltavik.Core.Clipboard.SmartFolders;
using Zaltavik.Core.Localization;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace Zaltavik.App.Views;

/// <summary>通用的智慧分類選項對話框。由 <c>OptionDefinitions</c> 宣告生成表單，呼叫端負責寫回設定。</summary>
public partial class SmartFolderOptionsDialog : FluentWindow
{
    private sealed record Choice(string Value, string Name);
    /// <summary>
    /// Filled by AddOption. The runtime type of each control tells Save_Click how to turn its state
    /// into a string.
    /// </summary>
    private readonly List<(SmartFolderOption Option, Control Control)> _controls = new();

    /// <summary>
    /// Stays empty unless a save succeeds, so after Cancel the caller gets an empty map.
    /// </summary>
    public Dictionary<string, string> Result { get; private set; } = new();

    public SmartFolderOptionsDialog(ISmartFolderGroup group, IReadOnlyDictionary<string, string> values)
    {
        InitializeComponent();
        var title = Loc.T(group.NameKey);
        TitleBarControl.Title = title;
        Title = title;
        DescriptionText.Text = Loc.T(group.DescriptionKey);

        // A stored value wins. A missing key or a null value falls back to the option's Default.
        foreach (var option in group.OptionDefinitions)
            AddOption(option, values.GetValueOrDefault(option.Key) ?? option.Default);
    }

    private void AddOption(SmartFolderOption option, string current)
    {
        var label = new TextBlock
        {
            Text = Loc.T(option.LabelKey),
            Style = (Style)FindResource("BodyText"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 16, 0),
        };

        Control input;
        switch (option.Kind)
        {
            case SmartFolderOptionKind.Toggle:
                input = new ToggleSwitch
                {
                    IsChecked = bool.TryParse(current, out var on) ? on : bool.Parse(option.Default),
                };
                break;
            case SmartFolderOptionKind.Number:
                // The raw stored text is shown unchecked; range checking happens only on save.
                input = new TextBox { Text = current, Width = 90 };
                break;
            default: // Select
                // Any kind other than Toggle or Number becomes a combo box. Null Choices give an
                // empty list.
                var items = (option.Choices ?? Array.Empty<SmartFolderChoice>())
                    .Select(c => new Choice(c.Value, Loc.T(c.LabelKey))).ToList();
                input = new ComboBox
                {
                    ItemsSource = items,
                    DisplayMemberPath = nameof(Choice.Name),
                    SelectedValuePath = nameof(Choice.Value),
                    SelectedValue = items.Any(c => c.Value == current) ? current : option.Default,
                    MinWidth = 180,
                };
                break;
        }
        // Uses the label text as the accessible name, so screen readers announce each input by its
        // label.
        AutomationProperties.SetName(input, label.Text);
        _controls.Add((option, input));

        // The first column takes the remaining width for the label, and the second column sizes
        // itself to the input.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(label);
        Grid.SetColumn(input, 1);
        row.Children.Add(input);
        OptionsPanel.Children.Add(row);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var values = new Dictionary<string, string>();
        foreach (var (option, control) in _controls)
        {
            switch (control)
            {
                case ToggleSwitch toggle:
                    // Written as lowercase "true" or "false"; an unset IsChecked counts as false.
                    values[option.Key] = toggle.IsChecked == true ? "true" : "false";
                    break;
                case TextBox textBox:
                    // For example, with Min 1 and Max 100, " 42 " is trimmed and accepted, while
                    // "150" or "abc" is rejected. The dialog then stays open with Result
                    // unchanged.
                    if (!int.TryParse(textBox.Text.Trim(), out var number) || number < option.Min || number > option.Max)
                    {
                        ErrorText.Text = Loc.F("settings.enterNumber", Loc.T(option.LabelKey), option.Min, option.Max);
                        textBox.Focus();
                        return;
                    }
                    values[option.Key] = number.ToString();
                    break;
                case ComboBox comboBox:
                    // With no selection the key is left out of Result rather than written empty.
                    if (comboBox.SelectedValue is string selected)
                        values[option.Key] = selected;
                    break;
            }
        }
        // Result is replaced only once every control has passed, so a failed save never leaves a
        // half-built map.
        Result = values;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
