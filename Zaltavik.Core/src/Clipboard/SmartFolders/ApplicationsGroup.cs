/*
 * Records each captured item's source executable and display name as attributes, then uses them to
 * sort items into folders. Configure turns raw option strings into the typed Options that Build
 * reads. Build buckets items by executable, case-insensitively, and can merge all browsers into
 * one bucket. It drops buckets smaller than the minimum, sorts the rest and appends an unknown
 * folder last.
 */
using Zaltavik.Core.Localization;

namespace Zaltavik.Core.Clipboard.SmartFolders;

/// <summary>
/// Groups items by the application they were copied from, using the executable captured
/// with the item. Browsers can optionally be merged into one folder.
/// </summary>
public sealed class ApplicationsGroup : ISmartFolderGroup
{
    public const string GroupId = "apps";
    /// <summary>
    /// Capture writes and Build reads these attribute keys, so both sides must use the same names.
    /// </summary>
    public const string ExecutableKey = "apps.exe";
    public const string FriendlyNameKey = "apps.name";

    private static readonly SmartFolderOption GroupBrowsersOption = new(
        "groupBrowsers", "smart.apps.optBrowsers", SmartFolderOptionKind.Toggle, "true");

    private static readonly SmartFolderOption SortOption = new(
        "sort", "smart.apps.optSort", SmartFolderOptionKind.Choice, "count",
        Choices: [new SmartFolderChoice("count", "smart.apps.sortCount"),
                  new SmartFolderChoice("name", "smart.apps.sortName")]);

    /// <summary>
    /// Build still clamps MinItems to at least 1, because Options has a public setter and can
    /// bypass these bounds.
    /// </summary>
    private static readonly SmartFolderOption MinItemsOption = new(
        "minItems", "smart.apps.optMin", SmartFolderOptionKind.Number, "1", Min: 1, Max: 1000);

    private const string BrowserFolderId = "browser";
    private const string UnknownFolderId = "unknown";

    public string Id => GroupId;

    string ISmartFolderGroup.NameKey => "smart.apps.name";
    public string DescriptionKey => "smart.apps.desc";
    public int Order => 10;

    public IReadOnlyList<SmartFolderOption> OptionDefinitions { get; } =
        [GroupBrowsersOption, SortOption, MinItemsOption];

    /// <summary>The typed view of the current option values.</summary>
    public ApplicationsGroupOptions Options { get; set; } = new();

    public void Configure(IReadOnlyDictionary<string, string> values)
    {
        Options = new ApplicationsGroupOptions
        {
            GroupBrowsers = SmartFolderOptionValues.Bool(values, GroupBrowsersOption),
            SortByCount = SmartFolderOptionValues.Choice(values, SortOption) == "count",
            MinItems = SmartFolderOptionValues.Number(values, MinItemsOption)
        };
    }

    public void Capture(ClipboardItem item, ClipboardCapture capture)
    {
        // Nothing is stored here, so Build later files this item under the unknown folder.
        if (string.IsNullOrEmpty(capture.SourceExecutable))
        {
            return;
        }

        item.SetAttribute(ExecutableKey, capture.SourceExecutable!);
        item.SetAttribute(FriendlyNameKey,
            KnownApplications.FriendlyName(capture.SourceExecutable!, capture.SourceDescription));
    }

    public IReadOnlyList<SmartFolder> Build(IReadOnlyList<ClipboardItem> items)
    {
        // Options is read once, so every step of this build uses the same settings.
        var options = Options;
        var byExe = new Dictionary<string, (string Title, string Exe, List<ClipboardItem> Items)>(
            StringComparer.OrdinalIgnoreCase);
        var unknown = new List<ClipboardItem>();

        foreach (var item in items)
        {
            var exe = item.GetAttribute(ExecutableKey);
            if (exe is null)
            {
                unknown.Add(item);
                continue;
            }

            var browser = options.GroupBrowsers && KnownApplications.IsBrowser(exe);
            // Browsers share the fixed key "browser". Other items use the lowercased executable,
            // so "Code.exe" and "code.exe" fall into one bucket, and that key becomes the folder
            // id.
            var key = browser ? BrowserFolderId : exe.ToLowerInvariant();
            if (!byExe.TryGetValue(key, out var bucket))
            {
                // Title and Exe come from the first item that opens the bucket. For the browser
                // bucket, Exe is whichever browser appeared first.
                var title = browser
                    ? Loc.T("smart.apps.browser")
                    : item.GetAttribute(FriendlyNameKey) ?? KnownApplications.FriendlyName(exe, null);
                bucket = (title, exe, new List<ClipboardItem>());
                byExe[key] = bucket;
            }

            bucket.Items.Add(item);
        }

        // With MinItems 3, a two-item bucket is dropped entirely; its items do not move to the
        // unknown folder.
        var folders = byExe
            .Where(kv => kv.Value.Items.Count >= Math.Max(1, options.MinItems))
            .Select(kv => new SmartFolder(GroupId, kv.Key, kv.Value.Title, kv.Value.Items,
                kv.Value.Exe));

        // When sorting by count, a 5-item folder comes before a 2-item one and equal counts fall
        // back to title order.
        folders = options.SortByCount
            ? folders.OrderByDescending(f => f.Count)
                .ThenBy(f => f.Title, StringComparer.CurrentCultureIgnoreCase)
            : folders.OrderBy(f => f.Title, StringComparer.CurrentCultureIgnoreCase);

        var result = folders.ToList();
        // The unknown folder is added after sorting, so it always comes last, ignores MinItems and
        // has no executable.
        if (unknown.Count > 0)
        {
            result.Add(new SmartFolder(GroupId, UnknownFolderId, Loc.T("smart.apps.unknown"), unknown, null));
        }

        return result;
    }
}
