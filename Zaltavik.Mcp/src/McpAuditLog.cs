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

    /// <summary>
    /// Appends one line: time, tool, workspace and the item's path when there is one. Past MaxBytes
    /// the older half of the log is dropped first. The log is a record only: failing to write it
    /// never fails the call whose work is already done.
    /// </summary>
    public void Write(string tool, string workspace, string? path)
    {
        var line = string.Join('\t', DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Clean(tool), Clean(workspace), Clean(path ?? string.Empty));
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                if (File.Exists(_path) && new FileInfo(_path).Length > MaxBytes)
                {
                    var lines = File.ReadAllLines(_path);
                    File.WriteAllLines(_path, lines.Skip(lines.Length / 2));
                }
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    // Single-line text only, so the log stays one event per line.
    private static string Clean(string text) => new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
}
