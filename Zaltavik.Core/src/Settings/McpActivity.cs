namespace Zaltavik.Core.Settings;

/// <summary>
/// Reads the MCP request log for the activity panel: the requests of one workspace, and the
/// clients seen lately.
/// </summary>
public static class McpActivity
{
    /// <summary>The entries recorded for <paramref name="workspace"/> (matched by name, ignoring case), in their order.</summary>
    public static IReadOnlyList<McpRequestEntry> ForWorkspace(IReadOnlyList<McpRequestEntry> entries, string workspace) =>
        entries.Where(e => string.Equals(e.Workspace, workspace, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// The clients that sent a request within <paramref name="window"/> before <paramref name="now"/>,
    /// most recently seen first and at most <paramref name="max"/>; a client is active when its last
    /// request lies within <paramref name="activeWithin"/>. Requests without a client name are left out.
    /// </summary>
    public static IReadOnlyList<McpClientActivity> Clients(
        IReadOnlyList<McpRequestEntry> entries, DateTimeOffset now, TimeSpan window, TimeSpan activeWithin, int max) =>
        entries
            .Where(e => e.Client.Length > 0 && now - e.Time <= window)
            .GroupBy(e => e.Client, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var last = g.Max(e => e.Time);
                return new McpClientActivity(g.Key, last, now - last <= activeWithin);
            })
            .OrderByDescending(c => c.LastTime)
            .Take(max)
            .ToList();
}
