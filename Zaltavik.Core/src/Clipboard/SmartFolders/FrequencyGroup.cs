using System.Globalization;
using Zaltavik.Core.Localization;

namespace Zaltavik.Core.Clipboard.SmartFolders;

/// <summary>
/// The Favorites folder: items pasted or copied back out of the history at least a set
/// number of times, most used first. The use count is kept as an item attribute, so it
/// is saved and restored with the history.
/// </summary>
public sealed class FrequencyGroup : ISmartFolderGroup
{
    public const string GroupId = "freq";
    public const string UsesKey = "freq.uses";

    private static readonly SmartFolderOption MinUsesOption = new(
        "minUses", "smart.freq.optMin", SmartFolderOptionKind.Number, "2", Min: 1, Max: 1000);

    private const string FavoritesFolderKey = "freq.favorites";

    private int _minUses = int.Parse(MinUsesOption.Default, CultureInfo.InvariantCulture);

    public string Id => GroupId;

    string ISmartFolderGroup.NameKey => "smart.freq.name";
    public string DescriptionKey => "smart.freq.desc";
    public int Order => 30;

    public IReadOnlyList<SmartFolderOption> OptionDefinitions { get; } = [MinUsesOption];

    public void Configure(IReadOnlyDictionary<string, string> values) =>
        _minUses = SmartFolderOptionValues.Number(values, MinUsesOption);

    public void Capture(ClipboardItem item, ClipboardCapture capture)
    {
        // A capture is not a use: only pastes and copies out of the history count.
    }

    public void Use(ClipboardItem item) =>
        item.SetAttribute(UsesKey, (UsesOf(item) + 1).ToString(CultureInfo.InvariantCulture));

    /// <summary>How often the item was used; 0 when never, or when the attribute is unreadable.</summary>
    public static int UsesOf(ClipboardItem item) =>
        int.TryParse(item.GetAttribute(UsesKey), NumberStyles.None, CultureInfo.InvariantCulture, out var uses) ? uses : 0;

    public IReadOnlyList<SmartFolder> Build(IReadOnlyList<ClipboardItem> items)
    {
        var minUses = _minUses;
        // Equal counts fall back to the newest copy first.
        List<ClipboardItem> favorites = [.. items
            .Where(item => UsesOf(item) >= minUses)
            .OrderByDescending(UsesOf)
            .ThenByDescending(item => item.CopiedAt)];
        return favorites.Count == 0
            ? []
            : [new SmartFolder(GroupId, FavoritesFolderKey, Loc.T("smart.freq.favorites"), favorites, null)];
    }
}
