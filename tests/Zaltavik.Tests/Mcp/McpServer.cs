using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Storage;
using McpClient = ModelContextProtocol.Client.McpClient;

namespace Zaltavik.Tests.Mcp;

/// <summary>
/// The built server (zaltavik-mcp) started as a process on a root folder and settings file made
/// here, talked to over stdio with the MCP package's own client. One per test class.
/// </summary>
public abstract class McpServer : IAsyncLifetime
{
    private McpClient? _client;

    public string Folder { get; } = Directory.CreateTempSubdirectory("zaltavik-mcp-").FullName;
    public string Root => Path.Combine(Folder, "root");
    public string SettingsPath => Path.Combine(Folder, "settings.json");
    public McpClient Client => _client!;

    /// <summary>True: the root is given with --root, as the README starts it; false: the settings' workspace path is used.</summary>
    protected abstract bool RootOnCommandLine { get; }

    public async Task InitializeAsync()
    {
        await new RootFolderService().EnsureStructureAsync(Root);
        Directory.CreateDirectory(Path.Combine(Root, "snippets", "SQL"));
        Directory.CreateDirectory(Path.Combine(Root, "projects", "Alpha", "Plans"));
        Directory.CreateDirectory(Path.Combine(Root, "projects", "Alpha", "Notes"));
        WriteSettings();
        // The server's own bin folder, in the configuration these tests were built in.
        var bin = AppContext.BaseDirectory;
        var server = Path.Combine(bin, "../../../../..", "Zaltavik.Mcp", "bin", new DirectoryInfo(bin).Parent!.Name, "net10.0", "zaltavik-mcp.dll");
        List<string> arguments = [Path.GetFullPath(server), "--settings", SettingsPath];
        if (RootOnCommandLine)
            arguments.AddRange(["--root", Root]);
        _client = await McpClient.CreateAsync(
            new StdioClientTransport(new StdioClientTransportOptions { Name = "zaltavik", Command = "dotnet", Arguments = arguments }),
            new McpClientOptions { ClientInfo = new Implementation { Name = "tests", Version = "1" } });
    }

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        Directory.Delete(Folder, recursive: true);
    }

    /// <summary>Settings as the app writes them: one workspace "Demo" allowing everything unless told otherwise.</summary>
    public void WriteSettings(bool mcp = true, bool workspaceMcp = true, string focus = "", string scope = "", string? root = null)
    {
        var workspace = new Workspace("Demo", root ?? Root) { McpEnabled = workspaceMcp, McpFocusedProject = focus, McpFocusedScope = scope };
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new AppSettings { McpEnabled = mcp, ActiveWorkspace = "Demo", Workspaces = [workspace] }));
    }

    public async Task<Answer> Call(string tool, params (string Name, object? Value)[] arguments)
    {
        var result = await Client.CallToolAsync(tool, arguments.ToDictionary(a => a.Name, a => a.Value));
        // The first block is the tool's answer; notices about the focus may follow it.
        return new Answer(((TextContentBlock)result.Content[0]).Text, result.IsError == true);
    }

    /// <summary>Saves a snippet in SQL and returns its path.</summary>
    public async Task<string> Snippet(string title, string content)
        => (await Call("create_item", ("title", title), ("content", content), ("folder", "SQL"), ("area", "snippets")))["name"];
}

public sealed record Answer(string Text, bool Error)
{
    public JsonElement Json => JsonDocument.Parse(Text).RootElement;

    public string this[string name] => Json.GetProperty(name).ToString();
}
