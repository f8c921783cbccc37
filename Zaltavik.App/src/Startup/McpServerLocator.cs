using System.IO;

namespace Zaltavik.App.Startup;

/// <summary>Locates the bundled Offline MCP server executable relative to the app.</summary>
public static class McpServerLocator
{
    public const string FolderName = "mcp";
    public const string FileName = "zaltavik-mcp.exe";

    /// <summary>Returns the path of the packaged MCP executable when it exists, otherwise null.</summary>
    public static string? Find()
    {
        // Resolved against the app's base directory, not the working directory, which differs when
        // started at sign-in.
        var mcp = Path.Combine(AppContext.BaseDirectory, FolderName, FileName);
        return File.Exists(mcp) ? mcp : null;
    }
}
