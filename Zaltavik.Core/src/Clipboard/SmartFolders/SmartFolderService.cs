namespace Zaltavik.Core.Clipboard.SmartFolders;

using System.Collections.ObjectModel;
using Zaltavik.Core.Clipboard;

/// <summary>
/// فولدرهای هوشمندِ کلیپ‌بورد را توسعه‌پذیر می‌دارد: افزونه‌ها گروه‌هایشان را در اینجا
/// ثبت می‌کنند و پنجرهٔ کلیپ‌بورد آنها را `همان‌طور که هست` می‌سازد و می‌چیند. این سرویسِ
/// هسته است؛ وضعیت فعال بودن/نبودن، دیده شدن و ترتیب هم اینجا نگه‌داشته می‌شوند و تغییرشان با
/// <see cref="Changed"/> به سازندهٔ UI خبر داده می‌شود.
/// </summary>
public sealed class SmartFolderService : IClipboardCaptureRecorder
{
    /// <summary>
    /// Fixed at construction, sorted by Order then Id, ordinal; the fallback order when no explicit
    /// order is configured.
    /// </summary>
    private readonly IReadOnlyList<ISmartFolderGroup> _defaultOrder;
    private IReadOnlyList<ISmartFolderGroup> _groups;
    /// <summary>
    /// Group ids compare case-insensitively, matching how the order list is matched in Ordered.
    /// </summary>
    private HashSet<string> _enabled = new(StringComparer.OrdinalIgnoreCase);
    private bool _visible = true;
    private string[] _order = [];
    /// <summary>
    /// Option keys are case-sensitive and carry a group id prefix, for example "recent.limit".
    /// </summary>
    private Dictionary<string, string> _options = new(StringComparer.Ordinal);

    public SmartFolderService(IEnumerable<ISmartFolderGroup> groups)
    {
        // ThenBy on Id keeps the order stable when two groups share the same Order value.
        List<ISmartFolderGroup> ordered = [.. groups.OrderBy(g => g.Order).ThenBy(g => g.Id, StringComparer.Ordinal)];
        _defaultOrder = new ReadOnlyCollection<ISmartFolderGroup>(ordered);
        _groups = _defaultOrder;
    }

    public event EventHandler? Changed;

    public IReadOnlyList<ISmartFolderGroup> Groups => _groups;

    public bool IsVisible => _visible;

    public bool IsEnabled(string groupId) => _enabled.Contains(groupId);

    public void Configure(IEnumerable<string> enabledGroupIds, bool visible, IEnumerable<string>? order = null, IReadOnlyDictionary<string, string>? options = null)
    {
        // Blank or whitespace ids are dropped, and duplicates that differ only by case collapse
        // into one.
        HashSet<string> enabled = new(enabledGroupIds.Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.OrdinalIgnoreCase);
        string[] newOrder = [.. order ?? []];
        Dictionary<string, string> newOptions = new(options ?? new Dictionary<string, string>(), StringComparer.Ordinal);

        // بدون تغییر واقعی UI را دوباره نمی‌سازیم (این روتین می‌تواند بارهای بعدی هم فراخوانی شود).
        if (visible == _visible
            && enabled.SetEquals(_enabled)
            && newOrder.SequenceEqual(_order, StringComparer.OrdinalIgnoreCase)
            && newOptions.Count == _options.Count
            && newOptions.All(kv => _options.TryGetValue(kv.Key, out string? value) && value == kv.Value))
        {
            // Nothing changed, so no Changed event fires and the UI is not rebuilt.
            return;
        }

        // گزینه‌ها تغییر کرده‌اند: هر گروه گزینه‌های خودش را دوباره می‌گیرد.
        bool reverted = !newOptions.OrderBy(kv => kv.Key).SequenceEqual(_options.OrderBy(kv => kv.Key));
        _enabled = enabled;
        _visible = visible;
        _order = newOrder;
        _options = newOptions;
        _groups = Ordered(newOrder);
        if (reverted)
        {
            // All groups are reconfigured, not just the enabled ones, so a group enabled later
            // already holds its current options.
            foreach (ISmartFolderGroup group in _defaultOrder)
            {
                group.Configure(OptionsOf(group));
            }
        }
        // Fires after the state fields are updated, so handlers read the new configuration.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>ترتیب نمایش: گروه‌های در <paramref name="order"/> پیش از بقیه، بقیه طبق ترتیب پیش‌فرض.</summary>
    private IReadOnlyList<ISmartFolderGroup> Ordered(string[] order)
    {
        // Unknown ids are dropped by OfType, and repeated ids are kept once at their first
        // position.
        IEnumerable<ISmartFolderGroup> byKey = order
            .Select(id => _defaultOrder.FirstOrDefault(g => g.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
            .OfType<ISmartFolderGroup>()
            .Distinct();
        List<ISmartFolderGroup> list = [.. byKey];
        // Groups missing from the order list follow in default order; for example, defaults A,B,C
        // with order "c" gives C,A,B.
        list.AddRange(_defaultOrder.Except(list));
        return new ReadOnlyCollection<ISmartFolderGroup>(list);
    }

    private Dictionary<string, string> OptionsOf(ISmartFolderGroup group)
    {
        // Only keys that begin with the group id and a dot are passed, with the prefix removed, so
        // "recent.limit" becomes "limit".
        string prefix = group.Id + ".";
        return _options.Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal)).ToDictionary(kv => kv.Key[prefix.Length..], kv => kv.Value, StringComparer.Ordinal);
    }

    public void RecordUse(ClipboardItem item)
    {
        // Every group records the use, even disabled ones, so their state is current when they are
        // enabled.
        foreach (ISmartFolderGroup group in _groups)
        {
            group.Use(item);
        }
        // Redraws only when folders are actually shown.
        if (_visible && _enabled.Count > 0)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Record(ClipboardItem item, ClipboardCapture capture)
    {
        // Every group receives the capture whatever its enabled state, and no Changed event is
        // raised.
        foreach (ISmartFolderGroup group in _groups)
        {
            group.Capture(item, capture);
        }
    }

    /// <summary>نمای فعلی هر گروهِ فعال برای نمایش؛ پوشهٔ بی‌مورد پنهان و گروهِ خالی حذف می‌شود، تا فضا ریخت نشود.</summary>
    public IReadOnlyList<SmartFolderGroupView> Build(IReadOnlyList<ClipboardItem> items)
    {
        // When hidden, nothing is built, and group Build is not called at all.
        if (!_visible)
        {
            return [];
        }

        List<SmartFolderGroupView> views = [];
        foreach (ISmartFolderGroup group in _groups.Where(g => _enabled.Contains(g.Id)))
        {
            // Folders with no items are dropped, and a group left with none is omitted entirely.
            List<SmartFolder> folders = [.. group.Build(items).Where(f => f.Count > 0)];
            if (folders.Count > 0)
            {
                views.Add(new SmartFolderGroupView(group, folders));
            }
        }
        return views;
    }
}
