namespace Zaltavik.App.Views;

using System.Windows;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using WpfControls = System.Windows.Controls;

/// <summary>The field's type, and (for a choice field) its options. For an existing field it also
/// edits the name and whether it's the note's default section.</summary>
public partial class FieldPropertiesDialog : Wpf.Ui.Controls.FluentWindow
{
    private readonly bool _inVault;
    private readonly Func<string, string?>? _validateName;
    private readonly bool _editsExisting;
    private readonly bool _typeEditable;

    private sealed record TypeItem(FieldType Type, string Label);

    /// <summary>What <see cref="AskExisting"/> returns: the (possibly renamed) field, and whether it's
    /// marked the note's default section.</summary>
    public sealed record FieldEdit(string Name, FieldDefinition Definition, bool IsDefault);

    /// <summary>The localized label for a field type.</summary>
    public static string TypeName(FieldType type) => Loc.T("fieldType." + type.ToString().ToLowerInvariant());

    private FieldPropertiesDialog(FieldDefinition current, bool inVault, string? existingName = null, bool isDefault = false, bool typeEditable = true, Func<string, string?>? validateName = null)
    {
        this._inVault = inVault;
        this._validateName = validateName;
        this._editsExisting = existingName != null;
        this._typeEditable = typeEditable;
        this.InitializeComponent();
        if (this._editsExisting)
        {
            // Editing an existing section/field: show its name and default toggle.
            this.NamePanel.Visibility = Visibility.Visible;
            this.NameBox.Text = existingName;
            this.DefaultBox.Visibility = Visibility.Visible;
            this.DefaultBox.IsChecked = isDefault;
            // A field that already has content keeps its type, so the type row is hidden rather
            // than disabled.
            this.TypePanel.Visibility = typeEditable ? Visibility.Visible : Visibility.Collapsed;
        }
        this.TypeBox.ItemsSource = new[]
        {
            new TypeItem(FieldType.Text, FieldPropertiesDialog.TypeName(FieldType.Text)),
            new TypeItem(FieldType.Secret, FieldPropertiesDialog.TypeName(FieldType.Secret)),
            new TypeItem(FieldType.Choice, FieldPropertiesDialog.TypeName(FieldType.Choice)),
            new TypeItem(FieldType.Date, FieldPropertiesDialog.TypeName(FieldType.Date)),
            new TypeItem(FieldType.Number, FieldPropertiesDialog.TypeName(FieldType.Number)),
        };
        // Falls back to the first entry (Text) when the current type isn't listed, since FindIndex
        // then returns -1. Setting the index here raises SelectionChanged, which fills the hint
        // and shows the options panel for a choice field.
        this.TypeBox.SelectedIndex = Math.Max(0, this.TypeBox.Items.OfType<TypeItem>().ToList().FindIndex(i => i.Type == current.Type));
        // Options are shown one per line, matching how Ok_Click splits them back out.
        this.OptionsBox.Text = string.Join(Environment.NewLine, current.Options);
    }

    /// <summary>The field, with its options when it's a dropdown; null if the user cancelled.</summary>
    private FieldDefinition? Result { get; set; }

    /// <summary>Asks for a new field's type (and, for a dropdown, its options); returns null if
    /// cancelled.</summary>
    public static FieldDefinition? Ask(Window owner, FieldDefinition current, bool inVault)
    {
        FieldPropertiesDialog dialog = new(current, inVault) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    /// <summary>Asks to edit an existing section/field — name, type, (for a dropdown) options, and
    /// whether it's the note's default section. Returns null if cancelled; the dialog also blocks
    /// saving a name another section has. The type row is hidden when <paramref name="typeEditable"/>
    /// is false (a field that already has content).</summary>
    public static FieldEdit? AskExisting(Window owner, string name, FieldDefinition current, bool isDefault, bool inVault, bool typeEditable, Func<string, string?> validateName)
    {
        FieldPropertiesDialog dialog = new(current, inVault, name, isDefault, typeEditable, validateName) { Owner = owner };
        // When the type isn't editable Result stays null, so the existing definition is returned
        // unchanged alongside the new name and default flag.
        return dialog.ShowDialog() == true
            ? new FieldEdit(dialog.NameBox.Text.Trim(), dialog.Result ?? current, dialog.DefaultBox.IsChecked == true)
            : null;
    }

    /// <summary>
    /// Treated as Text when nothing is selected, the same as the default branch in Ok_Click.
    /// </summary>
    private FieldType SelectedType => (this.TypeBox.SelectedItem as TypeItem)?.Type ?? FieldType.Text;

    private void TypeBox_SelectionChanged(object sender, WpfControls.SelectionChangedEventArgs e)
    {
        // Clears any earlier options error so it doesn't linger after switching to a type that has
        // no options.
        this.ErrorText.Text = string.Empty;
        this.OptionsPanel.Visibility = this.SelectedType == FieldType.Choice ? Visibility.Visible : Visibility.Collapsed;
        // A secret field outside a vault gets its own hint; every other case uses the key built
        // from the type name, e.g. "fieldProps.hint.date".
        string key = SelectedType == FieldType.Secret && !_inVault ? "fieldProps.hint.secretPlain" : "fieldProps.hint." + SelectedType.ToString().ToLowerInvariant();
        this.HintText.Text = Loc.T(key);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A section's name must pass the caller's check (e.g. not shared with another section).
        if (this._editsExisting)
        {
            // The trimmed name is what gets checked, the same value AskExisting returns.
            string? nameError = this._validateName?.Invoke(this.NameBox.Text.Trim());
            if (nameError != null)
            {
                this.ErrorText.Text = nameError;
                this.NameBox.Focus();
                return;
            }
        }
        // When the type can't be edited, the existing field keeps its type.
        if (this._editsExisting && !this._typeEditable)
        {
            this.DialogResult = true;
            return;
        }
        switch (this.SelectedType)
        {
            case FieldType.Choice:
                var options = FieldDefinitions.SplitOptions(this.OptionsBox.Text);
                // A choice field with no options is rejected and the dialog stays open.
                if (options.Count == 0)
                {
                    this.ErrorText.Text = Loc.T("fieldProps.optionsRequired");
                    this.OptionsBox.Focus();
                    return;
                }
                this.Result = FieldDefinition.Choice(options);
                break;
            case FieldType.Secret:
                this.Result = FieldDefinition.Secret;
                break;
            case FieldType.Date:
                this.Result = FieldDefinition.Date;
                break;
            case FieldType.Number:
                this.Result = FieldDefinition.Number;
                break;
            default:
                this.Result = FieldDefinition.Text;
                break;
        }
        this.DialogResult = true;
    }
}
