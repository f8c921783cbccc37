using System.Text.Json;
using Zaltavik.Core.Settings;

namespace Zaltavik.App.Startup;

/// <summary>
/// The settings snippet an MCP client needs to start the bundled server over stdio. Claude Desktop
/// (claude_desktop_config.json) and Claude Code (.mcp.json) list servers under "mcpServers",
/// VS Code (mcp.json) under "servers".
/// </summary>
public static class McpClientConfig
{
    public const string ServerName = "zaltavik";

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>The JSON to paste into <paramref name="client"/>'s MCP settings for the server at <paramref name="exePath"/>.</summary>
    public static string Build(McpClient client, string exePath)
    {
        var server = client == McpClient.ClaudeDesktop
            ? new Dictionary<string, object> { ["command"] = exePath, ["args"] = Array.Empty<string>() }
            : new Dictionary<string, object> { ["type"] = "stdio", ["command"] = exePath, ["args"] = Array.Empty<string>() };
        var section = client == McpClient.VsCode ? "servers" : "mcpServers";
        return JsonSerializer.Serialize(
            new Dictionary<string, object> { [section] = new Dictionary<string, object> { [ServerName] = server } },
            Indented);
    }
}
