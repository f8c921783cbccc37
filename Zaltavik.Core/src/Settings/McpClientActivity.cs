namespace Zaltavik.Core.Settings;

/// <summary>
/// One MCP client's name, when it was last seen, and whether it's active.
/// </summary>
public sealed record McpClientActivity(
    string Name,
    DateTimeOffset LastTime,
    bool Active);
