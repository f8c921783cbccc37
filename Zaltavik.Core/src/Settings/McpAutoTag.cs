namespace Zaltavik.Core.Settings;

/// <summary>
/// The MCP note tag as the app applies it, refreshed from the settings on every save.
/// A note carrying <see cref="SwitchTag"/> may be changed by an AI client; new documents get
/// <see cref="Tag"/> when the active workspace tags new notes.
/// </summary>
public sealed class McpAutoTag
{
    /// <summary>
    /// The tag every new document gets, or null: needs the connection on globally and in the
    /// active workspace, that workspace's "tag new notes" switch, and a valid tag.
    /// </summary>
    public string? Tag { get; private set; }

    /// <summary>
    /// The tag the user switches on a note to let an AI client change it, or null while the
    /// connection is off (globally or for the active workspace) or no valid tag is set.
    /// </summary>
    public string? SwitchTag { get; private set; }

    public void Apply(AppSettings settings)
    {
        var workspace = WorkspaceCatalog.GetActive(settings);
        SwitchTag = settings.McpEnabled && workspace is { McpEnabled: true }
            ? McpSettingsRules.NormalizeTag(settings.McpNoteTag)
            : null;
        Tag = workspace is { McpTagNewNotes: true } ? SwitchTag : null;
    }

    /// <summary>
    /// The tags with <see cref="SwitchTag"/> moved to the front (matched ignoring case), the rest
    /// in their own order.
    /// </summary>
    public IReadOnlyList<string> McpFirst(IEnumerable<string> tags)
    {
        var list = tags.ToList();
        return SwitchTag is { } tag
            ? [.. list.Where(t => Matches(t, tag)), .. list.Where(t => !Matches(t, tag))]
            : list;
    }

    private static bool Matches(string candidate, string tag) =>
        string.Equals(candidate, tag, StringComparison.CurrentCultureIgnoreCase);
}
