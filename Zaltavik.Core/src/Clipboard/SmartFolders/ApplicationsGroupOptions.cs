namespace Zaltavik.Core.Clipboard.SmartFolders;

/// <summary>
/// Knobs for the "By application" smart-folder family: browser merging, count sorting,
/// and the long tail's threshold.
/// </summary>
public sealed class ApplicationsGroupOptions
{
    /// <summary>
    /// Collapse Chrome, Firefox and Edge into one group. Default on: "Browsers" reads
    /// better than three sparse groups in almost everyone's history.
    /// </summary>
    public bool GroupBrowsers { get; set; } = true;

    /// <summary>
    /// Order application folders by item count first; ties (and <c>false</c>) fall back to
    /// alphabetical. On by default.
    /// </summary>
    public bool SortByCount { get; set; } = true;

    /// <summary>
    /// Minimum item count for an application to keep its own folder. Anything below it
    /// lands in the <c>(Other)</c> long tail — so with the default 1 every attributed
    /// application keeps its folder; raising it collapses rare apps into the tail too.
    /// Must be at least 1.
    /// </summary>
    public int MinItems { get; set; } = 1;
}
