using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;

namespace Zaltavik.App.ViewModels;

/// <summary>A single user field in the detail editor. Fields are edited in place; the detail view reads
/// them back via <see cref="ToStoredValue"/> at save time. Values whose original YAML type we can't
/// faithfully round-trip (nested mappings, mixed-type lists) are shown but locked, so saving never
/// destroys data the user didn't see. Secret fields render masked until revealed.</summary>
public sealed partial class FieldItemViewModel : ObservableObject
{
    /// <summary>The field belongs to a vault note — only there can it be secret.</summary>
    public bool InVault { get; }

    /// <summary>Fixed mask string — never derived from the value's length.</summary>
    private const string Mask = "●●●●●●●●";

    /// <summary>Shown in lieu of a value the user can't round-trip (complex YAML). Localized once —
    /// the string is user-visible.</summary>
    private static readonly string ComplexPlaceholder = Loc.T("field.complex");

    /// <summary>
    /// Fixed at construction from the raw value's shape, so a schema change through SetDefinition
    /// never turns a list or nested value into editable text.
    /// </summary>
    public FieldKind Kind { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayValue))]
    private string _name;

    /// <summary>The field's schema entry — choices, hint, sort order. <see cref="FieldDefinition.Text"/> for
    /// fields the schema doesn't declare (loose keys, and template-only fields like <c>title</c>).</summary>
    public FieldDefinition Definition { get; private set; }

    /// <summary>Re-applies a schema entry (options edited, reorder) and rebuilds the field's behaviour. The
    /// stored value is unchanged, so the caller never needs to mark the note dirty.</summary>
    public void SetDefinition(FieldDefinition definition)
    {
        // Assigned before the secrecy checks below, because IsSecret reads Definition.Type and
        // must see the new entry.
        var wasSecret = IsSecret;
        Definition = definition;
        if (!IsSecret) { Hide(); }             // a field that stopped being secret must not stay revealed
        OnPropertyChanged(string.Empty);       // every binding may read through Definition
        if (IsSecret && !wasSecret) { Reveal(); } // …nor hidden when it just became secret; a secret one stays as it was
    }

    /// <summary>The single source of truth for secrecy — a plain-text vault field of the Secret type.</summary>
    public bool IsSecret => InVault && Kind == FieldKind.Text && Definition.Type == FieldType.Secret;
    /// <summary>
    /// True only for a secret field that is hidden; a revealed secret and every non-secret field
    /// render the real value.
    /// </summary>
    public bool IsMasked => IsSecret && !IsRevealed;
    public bool CanMarkSecret => InVault && Kind == FieldKind.Text && Definition.Type == FieldType.Text;

    /// <summary>
    /// A complex value is shown as a placeholder, so copying it would hand out the placeholder text
    /// instead of data.
    /// </summary>
    public bool CanCopy => Kind != FieldKind.Complex;

    [ObservableProperty]
    private bool _isDefault;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMasked), nameof(IsPlainText), nameof(DisplayValue))] // IsRevealed (XAML trigger)
    private bool _isRevealed;

    /// <summary>Fixed-length mask — never derived from the value's length.</summary>
    public string MaskText => Value.Length == 0 ? string.Empty : Mask;

    /// <summary>
    /// An empty secret shows an empty string instead of the mask, so "masked" never suggests a
    /// value that is not there.
    /// </summary>
    public string DisplayValue => IsMasked ? MaskText : Value;

    /// <summary>Backs the editable text box. NotNull: the ctor always assigns it.</summary>
    [ObservableProperty]
    private string _value;

    /// <summary>
    /// Null when the key had no value; ToStoredValue uses that to write an untouched empty field
    /// back as null instead of an empty string.
    /// </summary>
    private readonly object? _original; // raw child from the YAML map, kept so lists/typed values round-trip

    /// <summary>AXN060: view layer — raw <c>OnPropertyChanged(string.Empty)</c> in <see cref="SetDefinition"/>.</summary>
    public FieldItemViewModel(string name, object? original, FieldDefinition? definition = null, bool inVault = false)
    {
        _name = name;
        InVault = inVault;
        Definition = definition ?? FieldDefinition.Text;
        _original = original;
        // Every instance owns its own timer, so hiding one field never cuts short another field's
        // reveal.
        _hideTimer.Tick += (_, _) => Hide();
        // Order matters: a string is also an IEnumerable of chars and a dictionary is enumerable,
        // so both are claimed before the IEnumerable arms. A list counts as List only when every
        // item is null or a string; any other item makes it Complex.
        Kind = original switch
        {
            null or string => FieldKind.Text,
            IDictionary => FieldKind.Complex,
            IEnumerable e when e.Cast<object?>().All(i => i is null or string) => FieldKind.List,
            IEnumerable => FieldKind.Complex,
            _ => FieldKind.Text,
        };
        // List items are joined with ", " and split back on commas at save, so an item that itself
        // contains a comma comes back as two items.
        _value = Kind switch
        {
            FieldKind.List => string.Join(", ", ((IEnumerable)original!).Cast<object?>().Select(i => i?.ToString() ?? "")),
            FieldKind.Complex => ComplexPlaceholder,
            _ => original?.ToString() ?? string.Empty,
        };
        // A secret saved empty has nothing to mask — show it plainly so the user can type the value;
        // once it holds a value the ordinary 10-second auto-hide applies.
        if (IsSecret && _value.Length == 0) { Reveal(); }
    }

    /// <summary>10s auto-hide on secret fields.</summary>
    private static readonly TimeSpan RevealDuration = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Created at field initialisation, before the constructor body runs, so the Tick handler and
    /// the Reveal call there always find it.
    /// </summary>
    private readonly DispatcherTimer _hideTimer = new() { Interval = RevealDuration };

    /// <summary>Shows or hides a secret value; exposed as the generated <c>ToggleRevealCommand</c>.</summary>
    [RelayCommand]
    private void ToggleReveal()
    {
        if (IsRevealed) { Hide(); } else { Reveal(); }
    }

    public void Reveal()
    {
        IsRevealed = true;
        // Stop and then Start restarts the countdown, so every reveal or edit buys a full 10
        // seconds instead of whatever was left.
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    public void Hide()
    {
        _hideTimer.Stop();          // Hide is the timer's callback — without this it re-fires every 10s
        IsRevealed = false;
    }

    /// <summary>Choice-only fields: the picker's options. <see cref="FieldDefinition.Normalize"/> guarantees
    /// a Choice carries options and other types carry none, so no extra guard is needed here.</summary>
    public IReadOnlyList<string> Options => Definition.Options;

    /// <summary>Which control the detail view renders for this field. Complex (nested) values stay a locked
    /// textbox so saving never destroys data the user didn't see.</summary>
    public bool IsChoice => Kind == FieldKind.Text && Definition.Type == FieldType.Choice;
    public bool IsDate => Kind == FieldKind.Text && Definition.Type == FieldType.Date;
    public bool IsNumber => Kind == FieldKind.Text && Definition.Type == FieldType.Number;
    /// <summary>Ordinary inline text editor — everything the specialized branches don't claim.</summary>
    public bool IsPlainText => !IsChoice && !IsDate && !IsMasked;

    /// <summary>A Number field holding text that won't parse — the value stays stored as typed, and the
    /// field is called out rather than silently dropped (one number parser, shared with the filter). The
    /// native number box validates as you type; this surfaces the warning for any other route in
    /// (imported notes, MCP, the vault file).</summary>
    public bool IsInvalidNumber =>
        IsNumber && Value.Trim().Length > 0 && !FieldDefinitions.TryParseNumber(Value, out _);

    /// <summary>CultureInfo.InvariantCulture: stored dates are ISO-format, not locale-dependent.</summary>
    public DateTime? DateValue
    {
        // Anything that is not exactly yyyy-MM-dd gives null, so the date picker shows empty while
        // Value keeps the typed text.
        get => DateTime.TryParseExact(Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        // Clearing the picker stores an empty string, not null.
        set => Value = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>Nested (<see cref="FieldKind.Complex"/>) values stay locked: <see cref="ToStoredValue"/>
    /// returns the raw object unchanged, so typing into the box would look like it saved and silently
    /// discard the edit. `progress` is derived from status, never typed.</summary>
    public bool IsEditable => Kind != FieldKind.Complex && !TaskProgress.IsProgressField(Name);

    public event EventHandler? Edited;

    /// <summary>AXN060: view layer — raw <c>OnPropertyChanged</c> for the computed properties the value
    /// drives; an edit restarts a revealed secret's auto-hide and is reported through <see cref="Edited"/>.</summary>
    partial void OnValueChanged(string value)
    {
        // These properties are computed from Value and raise no change notification of their own,
        // so each is raised here by hand.
        OnPropertyChanged(nameof(DateValue));
        OnPropertyChanged(nameof(IsInvalidNumber));
        OnPropertyChanged(nameof(MaskText));
        OnPropertyChanged(nameof(DisplayValue));
        // Typing into a revealed secret keeps it visible; a hidden secret is not revealed just
        // because its value changed.
        if (IsRevealed) { Reveal(); }
        Edited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Number fields hand the text back as real YAML scalars — every notes editor agrees, but
    /// anything else that writes the file can unquote it, and a number that reads back as a string fails
    /// the front-matter validation outright. A Number-typed field whose value doesn't parse stays text:
    /// nothing typed into the box is ever lost (the same rule the nested/complex check follows).</summary>
    public object? ToStoredValue() => Kind switch
    {
        FieldKind.List => Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList(),
        FieldKind.Complex => _original,
        _ when IsNumber && FieldDefinitions.TryParseNumber(Value, out var number) => number,
        _ => _original is null && Value.Length == 0 ? null : Value,
    };
}
