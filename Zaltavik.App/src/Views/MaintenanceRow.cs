/*
 * Observable view model for one dialog category: a header bound to days, expansion and an
 * all-or-none checkbox, with its item rows below. Item property changes and collection changes are
 * turned into property notifications plus a SelectionChanged event, which the dialog uses to
 * recount. A real change to Days raises DaysChanged, which the dialog turns into a reload.
 * SetItems moves the item subscriptions over when the list is replaced.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Zaltavik.Core.Localization;

namespace Zaltavik.App.Views;

// One category in the "daten cleanen" dialog: a header (all / none toggle, days) with
// its candidate items underneath.
public sealed class MaintenanceRow : ObservableObject
{
    private int _days;
    private bool _isExpanded;
    /// <summary>
    /// Set while IsChecked pushes a value into every item, so the per-item handlers do not raise
    /// once per item.
    /// </summary>
    private bool _updating;

    public MaintenanceRow(object key, string title, string hint, bool canEditDays, int days)
    {
        Key = key;
        Title = title;
        Hint = hint;
        CanEditDays = canEditDays;
        _days = days;
        // Any add, remove or clear refreshes the count-related properties and raises
        // SelectionChanged.
        Items.CollectionChanged += (_, _) => RaiseItemsChanged();
    }

    public object Key { get; }
    public string Title { get; }
    public string Hint { get; }
    public bool CanEditDays { get; }
    public ObservableCollection<MaintenanceItemRow> Items { get; } = [];

    public event EventHandler? DaysChanged;
    public event EventHandler? SelectionChanged;

    public int Days
    {
        get => _days;
        set
        {
            // Values are clamped to 0..36500, so -5 becomes 0. DaysChanged fires only when the
            // clamped value actually differs from the stored one.
            var clamped = Math.Clamp(value, 0, 36500);
            if (SetProperty(ref _days, clamped))
            {
                DaysChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool HasItems => Items.Count > 0;
    public bool IsEmpty => Items.Count == 0;
    public string CountText => Loc.F("maintenance.count", Items.Count);

    public bool IsChecked
    {
        // An empty row reads as unchecked, even though All would be true for no items.
        get => Items.Count > 0 && Items.All(i => i.IsChecked);
        set
        {
            // The flag is reset before the single notification, so later item clicks are reported
            // again.
            _updating = true;
            foreach (var item in Items)
            {
                item.IsChecked = value;
            }

            _updating = false;
            OnPropertyChanged(nameof(IsChecked));
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public IEnumerable<MaintenanceItemRow> Selected => Items.Where(i => i.IsChecked);

    /// <summary>
    /// Old items are unsubscribed first, so they no longer raise this row's events. Clear and each
    /// Add raise CollectionChanged and so refresh the derived properties.
    /// </summary>
    public void SetItems(IEnumerable<MaintenanceItemRow> items)
    {
        foreach (var item in Items)
        {
            item.PropertyChanged -= OnItemChanged;
        }

        Items.Clear();
        foreach (var item in items)
        {
            item.PropertyChanged += OnItemChanged;
            Items.Add(item);
        }
    }

    /// <summary>
    /// Any property change on an item is treated as a possible selection change.
    /// </summary>
    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_updating)
        {
            return;
        }

        OnPropertyChanged(nameof(IsChecked));
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseItemsChanged()
    {
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(IsChecked));
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}
