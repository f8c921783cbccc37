/*
 * Exercises each MCP tool against a real root folder, with the server started with --root. All
 * tests in the class share one server and one root. Each test uses its own titles, because a
 * repeated title in the same folder would produce a different file name, such as a -2 suffix.
 */
using Xunit;

namespace Zaltavik.Tests.Mcp;

public sealed class McpToolServer : McpServer
{
    /// <summary>
    /// The root is given with --root, so the settings' workspace path is not the one used.
    /// </summary>
    protected override bool RootOnCommandLine => true;
}

/// <summary>Each tool doing its work on a real folder, the server started with --settings and --root.</summary>
public sealed class McpToolTests(McpToolServer server) : IClassFixture<McpToolServer>
{
    [Fact]
    public async Task Tools_list_names_every_tool()
    {
        // Order sorts the names, so the listing order does not matter; the 13 names must match
        // exactly.
        var tools = await server.Client.ListToolsAsync();
        Assert.Equal(
            ["create_folder", "create_item", "focus_project", "get_item", "get_note_backup", "get_template", "get_workspace",
             "list_folders", "list_note_backups", "list_templates", "render_item", "search_items", "update_item"],
            tools.Select(t => t.Name).Order());
    }

    [Fact]
    public async Task Get_workspace_reports_the_workspace_and_its_projects()
    {
        var workspace = await server.Call("get_workspace");
        // The default settings allow everything, so state.allowed is true.
        Assert.True(workspace.Json.GetProperty("state").GetProperty("allowed").GetBoolean());
        // "Alpha" was created by McpServer.InitializeAsync.
        Assert.Contains("Alpha", workspace["projects"]);
    }

    [Fact]
    public async Task Create_folder_adds_the_folder_that_list_folders_shows()
    {
        // A nested folder path creates both levels in one call.
        Assert.False((await server.Call("create_folder", ("folder", "Shell/Bash"), ("area", "snippets"))).Error);
        Assert.True(Directory.Exists(Path.Combine(server.Root, "snippets", "Shell", "Bash")));
        Assert.Contains("\"Shell/Bash\"", (await server.Call("list_folders", ("area", "snippets"))).Text);
    }

    [Fact]
    public async Task Create_item_saves_a_tagged_file()
    {
        var created = await server.Call("create_item", ("title", "Top orders"), ("content", "SELECT * FROM Orders"), ("folder", "SQL"), ("area", "snippets"));
        // The name is the folder-relative path with the slug of the title. It depends on no
        // earlier test using this title in SQL.
        Assert.Equal("SQL/top-orders.md", created["name"]);
        Assert.Contains("SELECT * FROM Orders", File.ReadAllText(Path.Combine(server.Root, "snippets", "SQL", "top-orders.md")));
        // Created items carry the "AI" tag under the default settings.
        Assert.Contains("AI", created["tags"]);
    }

    [Fact]
    public async Task Search_items_finds_a_snippet_by_its_words()
    {
        var path = await server.Snippet("Customers by city", "SELECT * FROM Customers GROUP BY City");
        // The lowercase query still finds the item titled and written with "Customers".
        Assert.Contains(path, (await server.Call("search_items", ("query", "customers"), ("area", "snippets"))).Text);
    }

    [Fact]
    public async Task Get_item_reads_text_placeholders_and_version()
    {
        var path = await server.Snippet("Top n", "SELECT TOP {{n}} * FROM Orders");
        var item = await server.Call("get_item", ("path", path), ("area", "snippets"));
        Assert.StartsWith("SELECT TOP {{n}}", item["content"]);
        // The indexer returns the JSON text of the property, so the array compares as a string.
        Assert.Equal("[\"n\"]", item["placeholders"]);
        Assert.NotEmpty(item["version"]);
    }

    [Fact]
    public async Task Render_item_fills_the_placeholders_given()
    {
        var path = await server.Snippet("Top n by", "SELECT TOP {{n}} * FROM {{table}}");
        // Only n is given, so {{table}} is left as written and reported as missing.
        var rendered = await server.Call("render_item", ("path", path), ("values", new Dictionary<string, string> { ["n"] = "5" }), ("area", "snippets"));
        Assert.StartsWith("SELECT TOP 5 * FROM {{table}}", rendered["content"]);
        Assert.Equal("[\"table\"]", rendered["missing"]);
    }

    [Fact]
    public async Task Update_item_appends_to_the_text()
    {
        var path = await server.Snippet("Steps", "- one");
        var updated = await server.Call("update_item", ("path", path), ("append", "- two"), ("area", "snippets"));
        Assert.Contains("text appended", updated["changes"]);
        // The appended text goes on its own line after the existing text.
        Assert.Contains("- one\n- two", File.ReadAllText(Path.Combine(server.Root, "snippets", path)));
    }

    [Fact]
    public async Task List_templates_and_get_template_show_the_default_template()
    {
        // Listing templates needs no area; the default template is found in the shared root.
        Assert.Contains("\"default.md\"", (await server.Call("list_templates")).Text);
        var template = await server.Call("get_template", ("folder", "SQL"), ("area", "snippets"));
        Assert.Equal("default.md", template["file"]);
        // A template that is not structured has no fields to fill.
        Assert.False(template.Json.GetProperty("structured").GetBoolean());
    }

    [Fact]
    public async Task Focus_project_makes_and_chooses_projects()
    {
        // With create set, an unknown project is made, along with its .project.json marker.
        var made = await server.Call("focus_project", ("project", "Beta"), ("create", true));
        Assert.Equal("Beta", made["project"]);
        Assert.True(File.Exists(Path.Combine(server.Root, "projects", "Beta", ".project.json")));
        // "alpha" matches the existing "Alpha" without regard to case.
        Assert.Equal("Alpha", (await server.Call("focus_project", ("project", "alpha")))["project"]);
    }

    [Fact]
    public async Task Replaced_text_is_kept_as_a_backup_and_read_back()
    {
        var path = await server.Snippet("Query", "SELECT 1");
        var version = (await server.Call("get_item", ("path", path), ("area", "snippets")))["version"];
        // Passing the current version allows a full replacement of the content.
        Assert.False((await server.Call("update_item", ("path", path), ("version", version), ("content", "SELECT 2"), ("area", "snippets"))).Error);
        var backups = (await server.Call("list_note_backups", ("path", path), ("area", "snippets"))).Json.GetProperty("backups");
        var copy = await server.Call("get_note_backup", ("path", path), ("backup", backups[0].GetProperty("backup").GetString()), ("area", "snippets"));
        // The first backup listed holds the text from before the replacement.
        Assert.StartsWith("SELECT 1", copy["content"]);
    }
}
