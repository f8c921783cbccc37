/*
 * Tests the request log file (append, rotation, reading newest first, clearing). Also tests
 * McpAutoTag, McpActivity and McpAccessInfo, which turn settings and log entries into the state
 * the app shows.
 */
using Xunit;
using Zaltavik.Core.Maintenance;
using Zaltavik.Core.Settings;

namespace Zaltavik.Tests;

public sealed class McpRequestLogTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temp folder, deleted in Dispose.
    /// </summary>
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// n names the tool, and entries with even n are marked successful.
    /// </summary>
    private static McpRequestEntry Entry(int n, string arguments = "") =>
        new(DateTimeOffset.Now, "tool" + n, "W", arguments, n % 2 == 0, "", "client", "", "");

    [Fact]
    public void Read_GivesTheNewestEntriesFirstAndClearRemovesThem()
    {
        // The log sits beside the settings file, and its path comes from the settings path.
        var log = McpRequestLog.PathFor(Path.Combine(_folder.Path, "settings.json"));
        for (var n = 1; n <= 3; n++)
            McpRequestLog.Append(log, Entry(n));
        // A broken last line is skipped when reading, so three entries are still read.
        File.AppendAllText(log, "{half a line\n");

        // The count limits the result, and the newest entries come first.
        Assert.Equal(["tool3", "tool2"], McpRequestLog.Read(log, 2).Select(e => e.Tool));
        Assert.Equal(3, McpRequestLog.Read(log, 10).Count);

        // ClearLog takes the settings path, not the log path.
        McpHousekeeping.ClearLog(Path.Combine(_folder.Path, "settings.json"));
        Assert.Empty(McpRequestLog.Read(log, 10));
    }

    [Fact]
    public void Append_MovesAFullLogAsideAndReadSpansBoth()
    {
        var log = Path.Combine(_folder.Path, "mcp-requests.log");
        var count = 0;
        // Each entry carries 4000 characters. Appending continues until the log has been moved to
        // ".1", with 1000 appends as the limit.
        while (!File.Exists(log + ".1") && count < 1000)
            McpRequestLog.Append(log, Entry(++count, new string('x', 4000)));

        // The log is moved aside only once it has reached MaxBytes.
        Assert.True(new FileInfo(log + ".1").Length >= McpRequestLog.MaxBytes);
        Assert.Equal("tool" + count, McpRequestLog.Read(log, 1)[0].Tool);
        // Read covers the current file and ".1", so every appended entry is found and the newest
        // comes first.
        Assert.Equal(count, McpRequestLog.Read(log, int.MaxValue).Count);
    }
}

public sealed class McpAutoTagTests
{
    /// <summary>
    /// Rows: either switch off means no tags. With both on, SwitchTag is set. Tag is set only when
    /// new notes are tagged. " AI " is trimmed in both.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, null, null)]
    [InlineData(true, false, true, null, null)]
    [InlineData(true, true, false, "AI", null)]
    [InlineData(true, true, true, "AI", "AI")]
    public void Apply_SetsTheTagsFromTheConnectionAndTheActiveWorkspace(
        bool enabled, bool workspaceEnabled, bool tagNew, string? switchTag, string? tag)
    {
        var autoTag = new McpAutoTag();
        autoTag.Apply(new AppSettings
        {
            McpEnabled = enabled, McpNoteTag = " AI ", ActiveWorkspace = "W",
            Workspaces = [new Workspace("W", "/w") { McpEnabled = workspaceEnabled, McpTagNewNotes = tagNew }],
        });

        Assert.Equal((switchTag, tag), (autoTag.SwitchTag, autoTag.Tag));
        // McpFirst moves "ai" ahead of "b" only when a switch tag is set. The match is
        // case-insensitive, so "ai" matches "AI". Otherwise the order is kept.
        Assert.Equal(switchTag is null ? ["b", "ai"] : ["ai", "b"], autoTag.McpFirst(["b", "ai"]));
    }
}

public sealed class McpActivityTests
{
    private static McpRequestEntry At(DateTimeOffset time, string client, string workspace = "W") =>
        new(time, "get_item", workspace, "", true, "", client, "get_item", "");

    [Fact]
    public void Clients_ListsTheWorkspacesRecentClientsNewestFirstAndMarksTheActiveOnes()
    {
        var now = DateTimeOffset.Now;
        // ForWorkspace matches "w" to workspace "W", which drops the entry from workspace X.
        var entries = McpActivity.ForWorkspace(
        [
            At(now.AddMinutes(-1), "Claude"), At(now.AddMinutes(-30), "code"), At(now.AddMinutes(-40), "Claude"),
            At(now.AddMinutes(-2), "other", workspace: "X"), At(now.AddMinutes(-3), ""), At(now.AddDays(-2), "old"),
        ], "w");

        // 24 hours is the recent window, 5 minutes the active window and 3 the maximum count. The
        // entry with an empty client and the two-day-old entry drop out. The client seen at -1 and
        // -40 minutes is listed once and is active. The one seen at -30 minutes is not active.
        var clients = McpActivity.Clients(entries, now, TimeSpan.FromHours(24), TimeSpan.FromMinutes(5), 3);

        Assert.Equal([("Claude", true), ("code", false)], clients.Select(c => (c.Name, c.Active)));
        // A client listed more than once keeps the time of its newest entry.
        Assert.Equal(now.AddMinutes(-1), clients[0].LastTime);
    }

    [Fact]
    public void AccessInfo_ShowsTheLockedFocusAndSwitchesWritingOffWithoutAValidTag()
    {
        var workspace = new Workspace("W", "/w") { McpFocusedProject = "Site", McpFocusedScope = "docs/api" };
        var settings = new AppSettings { McpEnabled = true, McpNoteTag = " , ", ActiveWorkspace = "W", Workspaces = [workspace] };

        var info = McpAccessInfo.From(settings);

        // The focus is shown as the project followed by each part of the scope. A tag of only a
        // comma and spaces is no valid tag, so creating and editing are off and Tag is empty.
        Assert.Equal(new McpAccessInfo("W", true, "Site › docs › api", false, false, "", true), info);
        settings.McpNoteTag = "AI";
        Assert.True(McpAccessInfo.From(settings) is { AllowCreate: true, AllowEdit: true, Tag: "AI" });
    }
}
