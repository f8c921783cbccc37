namespace Zaltavik.Core.Settings;

/// <summary>
/// One line of the MCP request log: which tool was called, from which client and workspace,
/// with what arguments, and how it went. <see cref="Action"/> and <see cref="Subject"/> are the
/// words <see cref="McpActionDescription"/> shows for it.
/// </summary>
public sealed record McpRequestEntry(
    DateTimeOffset Time,
    string Tool,
    string Workspace,
    string Arguments,
    bool Success,
    string Message,
    string Client,
    string Action,
    string Subject);
