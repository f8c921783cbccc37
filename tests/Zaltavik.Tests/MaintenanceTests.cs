/*
 * Tests the project maintenance features against a temporary root folder: the recycle bin,
 * maintenance runs, project version history and the project settings file. The constructor points
 * one RootFolderPaths at that folder and builds the bin, history, repository and maintenance
 * service over it. Saves through the repository are recorded in the same history the tests query,
 * and MaintenanceService works over that same bin, repository and history. As a result, what one
 * component writes is what the others read. xUnit builds a new instance for each test, and Dispose
 * removes the folder, so no test sees another's files.
 */
using Xunit;
using Zaltavik.Core.Maintenance;
using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;

namespace Zaltavik.Tests;

public sealed class MaintenanceTests : IDisposable
{
    private readonly TempFolder _root = new();
    private readonly NoteSerializer _serializer = new();
    private readonly ProjectRecycleBin _bin;
    private readonly ProjectHistory _history;
    private readonly NoteRepository _repository;
    private readonly MaintenanceService _maintenance;

    public MaintenanceTests()
    {
        var paths = new RootFolderPaths();
        paths.Set(_root.Path);
        // The bin gets a delegate rather than a string, so it reads paths.Projects each time it
        // needs it.
        _bin = new ProjectRecycleBin(() => paths.Projects, _serializer);
        // The ProjectHistory test expects every save made through the repository to be recorded
        // with the User kind passed here.
        _history = new ProjectHistory(() => paths.Projects, false, _serializer, HistoryAuthorKind.User);
        _repository = new NoteRepository(AreaPathResolver.ForProjects(paths), _serializer, isProject: true, history: _history);
        _maintenance = new MaintenanceService(_bin, _repository, _history);
    }

    public void Dispose() => _root.Dispose();

    /// <summary>
    /// The tests assume the file name comes from the lowercased title, so "Plan" in "P/plans" is
    /// later addressed as "P/plans/plan.md".
    /// </summary>
    private async Task<Note> SaveAsync(string folder, string title, string content = "text")
    {
        var note = new Note { FolderPath = folder, Title = title, Content = content, IsProject = true };
        await _repository.SaveAsync(note);
        return note;
    }

    [Fact]
    public async Task RecycleBin_TrashesListsRestoresAndDeletesForGood()
    {
        var note = await SaveAsync("P/plans", "Plan");
        var trashed = await _bin.TrashAsync("P/plans/plan.md");

        // Trashing must take the note out of the project folder, not just mark it.
        Assert.False(File.Exists(Path.Combine(_root.Path, "projects/P/plans/plan.md")));
        Assert.Equal(("Plan", "P/plans/plan.md"), (Assert.Single(await _bin.ListAsync("P")).Title, trashed.Location));
        // Restoring hands back the original relative path, and the bin is empty again afterwards.
        Assert.Equal("P/plans/plan.md", await _bin.RestoreAsync(trashed));
        Assert.Empty(await _bin.ListAsync("P"));

        await _bin.DeletePermanentlyAsync(await _bin.TrashAsync("P/plans/plan.md"));
        Assert.Empty(await _bin.ListAsync("P"));
        // A permanent delete also clears the versions kept for the note's id under the project
        // folder.
        Assert.Empty(await _history.ListAsync(Path.Combine(_root.Path, "projects", "P"), NoteId.Get(note)!));
    }

    [Fact]
    public async Task RunAsync_TrashesDocumentsAndDeletesChosenBinItems()
    {
        await SaveAsync("P/notes", "Old");
        await SaveAsync("P/notes", "Kept");
        var old = new MaintenanceTarget("P/notes/old.md", MaintenanceCategoryId.DoneOld, 30);
        // gone.md is never saved, so this target names a file that does not exist.
        var gone = new MaintenanceTarget("P/notes/gone.md", MaintenanceCategoryId.DoneOld, 30);

        // No .project.json has been written yet, so the bin is expected to be on by default.
        Assert.True(await _maintenance.UsesBinAsync("P/" + ProjectInfoFile.FileName));
        // Of the two targets only old.md exists, so the expected result has a 1 in its first and
        // fourth positions.
        Assert.Equal(new MaintenanceResult(1, 0, 0, 1, 0), await _maintenance.RunAsync("P", [old, gone], false, null, 30));
        var item = Assert.Single(await _bin.ListAsync("P"));

        // The second run passes bin ids instead of targets; "none" matches no item, and only the
        // real one counts, in the third position.
        Assert.Equal(new MaintenanceResult(0, 0, 1, 0, 0), await _maintenance.RunAsync("P", null, false, [item.BinId, "none"], 30));
        Assert.Empty(await _bin.ListAsync("P"));
        Assert.True(File.Exists(Path.Combine(_root.Path, "projects/P/notes/kept.md")));
    }

    [Fact]
    public async Task RunAsync_DeletesForGoodWithItsVersionsWhenTheBinIsOff()
    {
        // Writing the settings file before any save turns the bin off for project P.
        _root.Write("projects/P/.project.json", "{\"name\":\"P\",\"recycleBin\":false}");
        var note = await SaveAsync("P/notes", "Old");
        var projectFolder = Path.Combine(_root.Path, "projects", "P");
        // Versions must exist before the run, or the later empty check would prove nothing.
        Assert.NotEmpty(await _history.ListAsync(projectFolder, NoteId.Get(note)!));

        Assert.False(await _maintenance.UsesBinAsync("P/" + ProjectInfoFile.FileName));
        var result = await _maintenance.RunAsync("P", [new("P/notes/old.md", MaintenanceCategoryId.Obsolete, 90)], false, null, 30);

        // With the bin off the same kind of target lands in the second position, and nothing
        // reaches the bin.
        Assert.Equal(new MaintenanceResult(0, 1, 0, 0, 0), result);
        Assert.False(File.Exists(Path.Combine(projectFolder, "notes/old.md")));
        Assert.Empty(await _history.ListAsync(projectFolder, NoteId.Get(note)!));
        Assert.Empty(await _bin.ListAsync("P"));
    }

    [Fact]
    public async Task ProjectHistory_KeepsAnOutsideEditAsAVersionThatCanBeRestored()
    {
        var note = await SaveAsync("P/notes", "Doc", "first");
        var file = Path.Combine(_root.Path, "projects/P/notes/doc.md");
        // The edit bypasses the repository and keeps the rest of the file intact, so the next save
        // finds content it did not write.
        File.WriteAllText(file, File.ReadAllText(file).Replace("first", "edited outside"));
        var loaded = (await _repository.LoadAsync("P/notes/doc.md"))!;
        loaded.Content = "second";
        await _repository.SaveAsync(loaded);

        var versions = await _history.ListAsync(Path.Combine(_root.Path, "projects", "P"), NoteId.Get(note)!);
        // Three versions are expected: the first save, the outside edit picked up at the second
        // save, and that save. Because restoring index 2 gives back "first", the list puts the
        // oldest version last.
        Assert.Equal([HistoryAuthorKind.User, HistoryAuthorKind.External, HistoryAuthorKind.User], versions.Select(v => v.Kind));

        await _history.RestoreAsync(_repository, "P/notes/doc.md", versions[2]);
        Assert.Equal("first", (await _repository.LoadAsync("P/notes/doc.md"))!.Content);
    }

    [Fact]
    public async Task ProjectFeatures_KeepTheRestOfTheFileAndLeaveAnUnreadableOneAlone()
    {
        var paths = new RootFolderPaths();
        paths.Set(_root.Path);
        var projects = new ProjectInfoService(paths);
        var file = _root.Write("projects/P/.project.json",
            "{\"name\":\"P\",\"description\":\"Plans\",\"kinds\":{\"tasks\":{\"enabled\":true}},\"owner\":\"me\"}");
        // Turning the bin off must leave the description, the kinds section and the unknown
        // "owner" key in place; the key is expected to survive in Extra.
        await projects.SetFeaturesAsync("P", false, null);
        var info = await projects.GetAsync("P");
        Assert.Equal(("Plans", false, true, true), (info.Description, info.RecycleBinEnabled, info.Kinds!.ContainsKey("tasks"), info.Extra!.ContainsKey("owner")));

        // A file that cannot be read is not written over with a fresh record.
        File.WriteAllText(file, "{\"name\":\"P\",");
        await Assert.ThrowsAsync<IOException>(() => projects.SetFeaturesAsync("P", true, null));
        await Assert.ThrowsAsync<IOException>(() => projects.SetAsync("P", new ProjectInfo("P", "New")));
        Assert.Equal("{\"name\":\"P\",", File.ReadAllText(file));
    }
}
