/*
 * Checks the MCP server's refusals: disabled settings, locked and narrowed focus, calls without an
 * area, secret-looking text, stale versions and request logging. One server process serves the
 * whole class through the fixture. The server rereads the settings file on each call, so a test
 * changes the rules by rewriting the file between calls.
 */
using Xunit;
using Zaltavik.Core.Settings;

namespace Zaltavik.Tests.Mcp;

/// <summary>
/// Started without --root, so the root comes from the workspace path in the settings.
/// </summary>
public sealed class McpRuleServer : McpServer
{
    protected override bool RootOnCommandLine => false;
}

/// <summary>The rules the tools rest on. The server reads the settings on every call, so each test writes its own.</summary>
public sealed class McpRuleTests : IClassFixture<McpRuleServer>
{
    private readonly McpRuleServer server;

    public McpRuleTests(McpRuleServer server)
    {
        this.server = server;
        // xUnit creates a new instance for each test. Writing the defaults here stops one test's
        // settings from carrying into the next.
        server.WriteSettings();
    }

    [Theory]
    [InlineData("unreadable", "settings.json could not be read")]
    [InlineData("server off", "Zaltavik MCP server is disabled.")]
    [InlineData("workspace off", "disabled for workspace 'Demo'")]
    [InlineData("no snippets", "The notes folder of workspace 'Demo' does not exist")]
    public async Task Settings_that_do_not_allow_the_server_refuse_the_call(string setting, string refusal)
    {
        switch (setting)
        {
            // The file is not valid JSON.
            case "unreadable": File.WriteAllText(server.SettingsPath, "{ not json"); break;
            case "server off": server.WriteSettings(mcp: false); break;
            case "workspace off": server.WriteSettings(workspaceMcp: false); break;
            // This points the workspace at the temp folder itself, which holds the root folder and
            // settings.json but no notes folder.
            default: server.WriteSettings(root: server.Folder); break;
        }
        // search_items on snippets serves as a probe that any allowed server would answer.
        var answer = await server.Call("search_items", ("area", "snippets"));
        Assert.True(answer.Error);
        Assert.Contains(refusal, answer.Text);
    }

    [Fact]
    public async Task A_locked_focus_holds_its_project_and_refuses_another()
    {
        // A focused project in the settings is a locked focus. focus_project cannot switch it, and
        // get_workspace reports the mode as "locked".
        server.WriteSettings(focus: "Alpha");
        var refused = await server.Call("focus_project", ("project", "Beta"));
        Assert.True(refused.Error);
        Assert.Contains("locked", refused.Text);
        var focus = (await server.Call("get_workspace")).Json.GetProperty("focus");
        Assert.Equal("locked", focus.GetProperty("mode").GetString());
        Assert.Equal("Alpha", focus.GetProperty("project").GetString());
    }

    [Fact]
    public async Task A_narrowed_focus_hides_what_is_outside_it()
    {
        server.WriteSettings(focus: "Alpha");
        // Both items are created before the focus is narrowed, so both files exist. Only the one
        // in "Plans" stays visible.
        var inside = (await server.Call("create_item", ("title", "Rollout"), ("content", "Steps"), ("folder", "Plans"), ("area", "projects")))["name"];
        var outside = (await server.Call("create_item", ("title", "Idea"), ("content", "Thought"), ("folder", "Notes"), ("area", "projects")))["name"];
        server.WriteSettings(focus: "Alpha", scope: "Plans");
        Assert.False((await server.Call("get_item", ("path", inside), ("area", "projects"))).Error);
        Assert.Contains("outside the narrowed focus", (await server.Call("get_item", ("path", outside), ("area", "projects"))).Text);
        var found = (await server.Call("search_items", ("area", "projects"))).Text;
        Assert.Contains(inside, found);
        Assert.DoesNotContain(outside, found);
    }

    [Fact]
    public async Task A_call_that_could_reach_projects_must_say_its_area()
    {
        // With no focus, a call without an area is asked to say where. With a focus, the refusal
        // names the project. Naming the snippets area is allowed.
        Assert.Contains("Say where this belongs", (await server.Call("list_folders")).Text);
        server.WriteSettings(focus: "Alpha");
        Assert.Contains("The project 'Alpha' is in focus", (await server.Call("get_item", ("path", "SQL/a.md"))).Text);
        Assert.False((await server.Call("list_folders", ("area", "snippets"))).Error);
    }

    [Fact]
    public async Task Text_holding_a_secret_is_refused_but_a_placeholder_is_not()
    {
        // Text that looks like a connection string with a real password is refused, and no file is
        // written.
        var refused = await server.Call("create_item", ("title", "Db"), ("content", "Server=db;User Id=sa;Password=Sup3rS3cret;"), ("folder", "SQL"), ("area", "snippets"));
        Assert.Contains("seems to hold", refused.Text);
        Assert.False(File.Exists(Path.Combine(server.Root, "snippets", "SQL", "db.md")));
        // A {{password}} placeholder in the same spot is accepted.
        Assert.False((await server.Call("create_item", ("title", "Db template"), ("content", "Server=db;Password={{password}};"), ("folder", "SQL"), ("area", "snippets"))).Error);
    }

    [Fact]
    public async Task Update_item_refuses_a_version_read_before_the_last_change()
    {
        var path = await server.Snippet("Counter", "one");
        // The version is taken before the append, so it is stale by the time of the update.
        var version = (await server.Call("get_item", ("path", path), ("area", "snippets")))["version"];
        await server.Call("update_item", ("path", path), ("append", "two"), ("area", "snippets"));
        var stale = await server.Call("update_item", ("path", path), ("version", version), ("content", "three"), ("area", "snippets"));
        Assert.Contains("changed after you read it", stale.Text);
    }

    [Fact]
    public async Task Every_call_is_written_to_the_request_log()
    {
        await server.Call("get_item", ("path", "SQL/logged.md"), ("area", "snippets"));
        // The log path is derived from the settings path. The call fails because no such snippet
        // exists, yet it is still logged, with the client's name and version from McpServer.
        Assert.Contains(McpRequestLog.Read(McpRequestLog.PathFor(server.SettingsPath), 100), entry =>
            entry is { Tool: "get_item", Subject: "SQL/logged.md", Success: false, Workspace: "Demo", Client: "tests 1" });
    }
}
