/*
 * Exercises the settings layer against a temporary folder. SettingsService is used to load, save
 * and recover a JSON file. WorkspaceCatalog normalises, validates, activates, removes and edits
 * the workspaces inside an AppSettings. WorkspaceLocation classifies folders and proposes names
 * and paths, and WorkspaceMarker writes and reads the marker file in a workspace folder. Each test
 * builds its own AppSettings and paths under the temp root, so the tests share no state.
 */
using Xunit;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Storage;

namespace Zaltavik.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly TempFolder _root = new();

    public void Dispose() => _root.Dispose();

    /// <summary>
    /// Gives an absolute path under the temp root, which is what workspace validation requires.
    /// </summary>
    private string In(string name) => Path.Combine(_root.Path, name);

    [Fact]
    public async Task Settings_RoundTripThroughSettingsJson()
    {
        var file = In("cfg/settings.json");
        var service = new SettingsService(file);
        // A missing file yields defaults, with a history limit of 200, and loading does not create
        // the file.
        Assert.Equal(200, (await service.LoadAsync()).MaxHistoryItems);
        Assert.False(File.Exists(file));

        // Only the tag option is set here, yet the later check shows MCP enabled and edit allowed
        // coming back true as well.
        var work = new Workspace("Work", In("w")) { McpTagNewNotes = true };
        var settings = new AppSettings
        {
            Theme = AppTheme.Dark, Language = "hr", ActiveWorkspace = "Work", Workspaces = [work],
            Hotkeys = new() { [AppSettings.LockVaultAction] = "Ctrl+L" }, MultiInstanceMode = MultiInstanceMode.Global,
        };
        await service.SaveAsync(settings);

        // Enums are written by name, and RootFolder is never written; reading back still yields
        // the active workspace's path, so RootFolder follows from Workspaces and ActiveWorkspace.
        var json = File.ReadAllText(file);
        Assert.Contains("\"Theme\": \"Dark\"", json);
        Assert.DoesNotContain("RootFolder", json);
        var reader = new SettingsService(file);
        var back = await reader.LoadAsync();
        // LoadAsync returns the very instance it keeps as Current.
        Assert.Same(back, reader.Current);
        Assert.Equal((AppTheme.Dark, "hr", In("w"), MultiInstanceMode.Global),
            (back.Theme, back.Language, back.RootFolder, back.MultiInstanceMode));
        // The hotkey map comes back with exactly the one action set here.
        Assert.Equal([AppSettings.LockVaultAction], back.Hotkeys.Keys);
        var saved = Assert.Single(back.Workspaces);
        Assert.Equal((work.Id, true, true, true), (saved.Id, saved.McpEnabled, saved.McpAllowEdit, saved.McpTagNewNotes));

        // A truncated file is moved aside with a .bad suffix, and defaults are returned and made
        // Current, leaving nothing at the original path.
        File.WriteAllText(file, "{ \"Theme\": ");
        Assert.Equal(AppTheme.System, (await service.LoadAsync()).Theme);
        Assert.Equal(AppTheme.System, service.Current.Theme);
        Assert.True(File.Exists(file + ".bad"));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void Workspaces_AreValidatedSwitchedRemovedAndEdited()
    {
        // copy shares work's Id, and the active name matches no workspace.
        var work = new Workspace("Work", In("w"));
        var home = new Workspace("Home", In("h"));
        var copy = new Workspace { Id = work.Id, Name = "Copy", Path = In("c") };
        var settings = new AppSettings { Workspaces = [work, home, copy], ActiveWorkspace = "gone" };

        // Normalize falls back to the first workspace for an unknown active name and makes the
        // clashing Ids differ.
        WorkspaceCatalog.Normalize(settings);
        Assert.Equal("Work", settings.ActiveWorkspace);
        Assert.NotEqual(work.Id, copy.Id);

        // Name clashes ignore case and surrounding spaces, and path clashes ignore a trailing
        // separator.
        Assert.Equal(WorkspaceError.NameEmpty, WorkspaceCatalog.Validate(settings, " ", In("x")));
        Assert.Equal(WorkspaceError.PathEmpty, WorkspaceCatalog.Validate(settings, "New", " "));
        Assert.Equal(WorkspaceError.PathNotAbsolute, WorkspaceCatalog.Validate(settings, "New", "rel/x"));
        Assert.Equal(WorkspaceError.NameTaken, WorkspaceCatalog.Validate(settings, " work ", In("x")));
        Assert.Equal(WorkspaceError.PathTaken, WorkspaceCatalog.Validate(settings, "New", In("h") + "/"));
        // An entry with only a name does not trip the path check for other workspaces.
        settings.Workspaces.Add(new Workspace { Name = "Blank" });
        Assert.Equal(WorkspaceError.None, WorkspaceCatalog.Validate(settings, "New", In("x")));
        // Passing the edited workspace as editing exempts it from clashing with its own name and
        // path.
        Assert.Equal(WorkspaceError.None, WorkspaceCatalog.Validate(settings, "Work", In("w"), editing: work));

        // Activation matches names without regard to case and stores the workspace's own spelling;
        // an unknown name returns false and leaves the active workspace as it was.
        Assert.True(WorkspaceCatalog.Activate(settings, "HOME"));
        Assert.False(WorkspaceCatalog.Activate(settings, "none"));
        Assert.Equal("Home", settings.ActiveWorkspace);
        // The active workspace cannot be removed, while any other can.
        Assert.False(WorkspaceCatalog.Remove(settings, home));
        Assert.True(WorkspaceCatalog.Remove(settings, copy));

        // Renaming trims the name and carries over to ActiveWorkspace when the renamed workspace
        // is active; with the path unchanged, MCP stays enabled.
        WorkspaceCatalog.Update(settings, home, " House ", In("h"));
        Assert.Equal(("House", true), (settings.ActiveWorkspace, home.McpEnabled));
        var id = home.Id;
        // Moving to a new path switches MCP access and editing off but keeps the Id.
        WorkspaceCatalog.Update(settings, home, "House", In("moved"));
        Assert.Equal((false, false, id), (home.McpEnabled, home.McpAllowEdit, home.Id));

        // After this, home is both active and the last one, and still cannot be removed.
        Assert.True(WorkspaceCatalog.Remove(settings, work));
        Assert.False(WorkspaceCatalog.Remove(settings, home));
    }

    [Fact]
    public async Task WorkspaceLocation_RecognisesWorkspaceFoldersAndSuggestsFreeNames()
    {
        // Inspect tells apart a missing folder, an empty one, one with other files, and one given
        // the workspace structure.
        Assert.Equal(FolderState.Missing, WorkspaceLocation.Inspect(In("ws")));
        Directory.CreateDirectory(In("ws"));
        Assert.Equal(FolderState.Empty, WorkspaceLocation.Inspect(In("ws")));
        _root.Write("ws/readme.txt", "x");
        Assert.Equal(FolderState.NotEmpty, WorkspaceLocation.Inspect(In("ws")));
        await new RootFolderService().EnsureStructureAsync(In("ws"));
        Assert.Equal(FolderState.Workspace, WorkspaceLocation.Inspect(In("ws")));

        // A folder counts as inside a workspace if it lies under a listed path or in a folder
        // carrying the structure on disk (ws is not listed); b2 is not inside b despite the shared
        // prefix.
        var settings = new AppSettings { Workspaces = [new("Notes", In("a")), new("notes 2", In("b"))] };
        Assert.True(WorkspaceLocation.IsInsideWorkspace(settings, In("b/sub")));
        Assert.True(WorkspaceLocation.IsInsideWorkspace(settings, In("ws/snippets/x")));
        Assert.False(WorkspaceLocation.IsInsideWorkspace(settings, In("b2")));
        // The last folder name is used without its trailing slash, and taken names are skipped
        // without regard to case: Notes and notes 2 exist, so Notes 3 is suggested.
        Assert.Equal("Notes 3", WorkspaceLocation.SuggestName(settings, "/data/Notes/"));
        // The name is trimmed, its separator becomes an underscore and its trailing dots are
        // dropped; a relative parent yields an empty string.
        Assert.Equal(In("a_b"), WorkspaceLocation.CombineForNew(_root.Path, " a/b.. "));
        Assert.Equal("", WorkspaceLocation.CombineForNew("rel", "x"));
    }

    [Fact]
    public async Task WorkspaceMarker_ClaimsAFolderOnlyWhenAdoptingOrUnclaimed()
    {
        // A folder without a marker reads as null.
        var folder = Directory.CreateDirectory(In("ws")).FullName;
        Assert.Null(await WorkspaceMarker.ReadAsync(folder));

        // Without adopt, a second write leaves the existing marker's id and name untouched.
        await WorkspaceMarker.WriteAsync(folder, "a", "Work", adopt: false);
        Assert.Equal(FolderState.Workspace, WorkspaceLocation.Inspect(folder));
        await WorkspaceMarker.WriteAsync(folder, "b", "Other", adopt: false);
        Assert.Equal(new WorkspaceMarker("a", "Work", folder), await WorkspaceMarker.ReadAsync(folder));

        // After a move, adopting with setLocation false rewrites the name but keeps the recorded
        // location, which still names the old folder.
        var moved = In("moved");
        Directory.Move(folder, moved);
        await WorkspaceMarker.WriteAsync(moved, "a", "Renamed", adopt: true, setLocation: false);
        Assert.Equal(new WorkspaceMarker("a", "Renamed", folder), await WorkspaceMarker.ReadAsync(moved));

        // A malformed marker reads as null instead of throwing.
        File.WriteAllText(Path.Combine(moved, ".zaltavik-workspace.json"), "{ broken");
        Assert.Null(await WorkspaceMarker.ReadAsync(moved));
    }
}
