using System.Linq;

namespace Zaltavik.Mcp;

/// Bounded plain-text activity log of the MCP server (one line per event), shared by all MCP tools.
public sealed class McpAuditLog(string path)
{
    // 1 MB keeps the log at a few hundred events.
    private const long MaxBytes = 1_000_000;
    /// <summary>
    /// Every event goes through one lock so lines from concurrent calls are not interleaved.
    /// </summary>
    private readonly string _path = path;
    private readonly object _lock = new();

    // Single-line text only, so the log stays one event per line.
    private static string Clean(string text) => new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
}
