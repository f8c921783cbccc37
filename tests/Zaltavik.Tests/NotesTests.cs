/*
 * Tests note storage on a real temp root. NoteService creates, renames and deletes notes through
 * NoteRepository and keeps NoteIndex in step. Other tests cover moving a folder into a project,
 * conflict checks, file name slugs, path containment, the header format, load errors and project
 * status fields. The constructor builds all the services on one RootFolderPaths and one
 * FolderTemplateAssignments.
 */
using Xunit;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Storage;

namespace Zaltavik.Tests;

public sealed class NotesTests : IDisposable
{
    private readonly TempFolder _root = new();
    private readonly RootFolderPaths _paths = new();
    private readonly NoteSerializer _serializer = new();
    private readonly NoteRepository _repository;
    private readonly NoteIndex _index;
    private readonly NoteService _notes;

    public NotesTests()
    {
        // A constructor cannot await, so the root structure is created synchronously before the
        // paths are set.
        new RootFolderService().EnsureStructureAsync(_root.Path).GetAwaiter().GetResult();
        _paths.Set(_root.Path);
        var assignments = new FolderTemplateAssignments(_paths);
        _repository = new NoteRepository(new AreaPathResolver(_paths), _serializer);
        _index = new NoteIndex(_repository);
        _notes = new NoteService(new TemplateService(_paths, assignments, _serializer), _repository,
            new NoteFolderService(new AreaPathResolver(_paths), assignments), _index);
    }

    public void Dispose() => _root.Dispose();

    /// <summary>
    /// Relative note paths resolve under the notes area.
    /// </summary>
    private string FileOf(string relativePath) => Path.Combine(_paths.Notes, relativePath);

    [Fact]
    public async Task Notes_AreCreatedSavedLoadedRenamedAndDeleted()
    {
        await _notes.CreateAsync("work", "Plan", initialContent: "first");
        var second = await _notes.CreateAsync("work", "Plan", initialContent: "other");
        // A second note with the same title gets the -2 suffix instead of overwriting the first.
        Assert.Equal("work/plan-2.md", second.RelativePath);

        var loaded = (await _repository.LoadAsync("work/plan.md"))!;
        // The created note's content gains a trailing newline, while a later save keeps the
        // content as given.
        Assert.Equal(("Plan", "first\n"), (loaded.Title, loaded.Content));
        loaded.Content = "second";
        await _repository.SaveAsync(loaded);
        Assert.Equal("second", (await _repository.LoadAsync("work/plan.md"))!.Content);

        // The new title is trimmed, and its slug "road-map" becomes the file name. The index drops
        // the old path and lists the new one.
        var renamed = await _notes.RenameAsync("work/plan.md", " Road Map ");
        Assert.Equal(("work/road-map.md", "Road Map", "second"), (renamed.RelativePath, renamed.Title, renamed.Content));
        Assert.False(File.Exists(FileOf("work/plan.md")));
        Assert.Equal(["work/plan-2.md", "work/road-map.md"], _index.Notes.Select(n => n.Note.RelativePath).Order());

        await _notes.DeleteAsync("work/road-map.md");
        Assert.False(File.Exists(FileOf("work/road-map.md")));
        Assert.Equal("work/plan-2.md", Assert.Single(_index.Notes).Note.RelativePath);
        // Deleting a note that no longer exists throws rather than doing nothing.
        await Assert.ThrowsAsync<FileNotFoundException>(() => _notes.DeleteAsync("work/road-map.md"));

        // A file name that differs from the new slug only in letter case is replaced, not kept beside it.
        File.Move(FileOf("work/plan-2.md"), FileOf("work/Idea.md"));
        // The current file "Idea.md" and the slug "idea.md" differ only in case.
        await _repository.RenameAsync((await _repository.LoadAsync("work/Idea.md"))!, "Idea");
        Assert.Equal(["idea.md"], Directory.GetFiles(FileOf("work")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task FolderMove_ToProjectsCarriesItsNotesAndKeepsFilesTheIndexDidNotList()
    {
        await _notes.CreateAsync("work/sub", "Plan", initialContent: "x");
        // The png is not a note, so the index does not list it.
        await File.WriteAllTextAsync(FileOf("work/sub/sketch.png"), "png");
        var assignments = new FolderTemplateAssignments(_paths);
        var projects = AreaPathResolver.ForProjects(_paths);
        var mover = new NoteAreaMover(_repository, new NoteRepository(projects, _serializer, isProject: true),
            new NoteFolderService(new AreaPathResolver(_paths), assignments),
            new NoteFolderService(projects, assignments, "projects"), _index);

        // The folder lands under project "Site". Only indexed notes move, so the png stays behind
        // in the notes area.
        var (target, _, _) = await mover.MoveFolderAsync("work", fromProject: false, "Site");

        Assert.Equal("Site/work", target);
        Assert.True(File.Exists(Path.Combine(_paths.Projects, "Site", "work", "sub", "plan.md")));
        Assert.False(File.Exists(FileOf("work/sub/plan.md")));
        Assert.True(File.Exists(FileOf("work/sub/sketch.png")));
    }

    [Fact]
    public async Task Save_RefusesAnOutsideChangeUnlessToldToOverwrite()
    {
        await _notes.CreateAsync("", "Doc", initialContent: "mine");
        var stale = (await _repository.LoadAsync("doc.md"))!;
        var file = FileOf("doc.md");
        // This stands for an edit from outside. The write time is moved a minute ahead, so the
        // file is newer than the copy that stale was loaded from.
        File.WriteAllText(file, File.ReadAllText(file).Replace("mine", "theirs"));
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));

        stale.Content = "edited";
        var conflict = await Assert.ThrowsAsync<NoteConflictException>(() => _repository.SaveAsync(stale));
        Assert.Equal("doc.md", conflict.RelativePath);
        // Renaming a stale note is refused too, and the outside text survives both refusals.
        await Assert.ThrowsAsync<NoteConflictException>(() => _repository.RenameAsync(stale, "New"));
        Assert.Contains("theirs", File.ReadAllText(file));

        await _repository.SaveAsync(stale, overwriteExternalChanges: true);
        stale.Content = "again";
        // After the forced save, stale matches the file again, so a plain save succeeds.
        await _repository.SaveAsync(stale);
        Assert.Equal("again", (await _repository.LoadAsync("doc.md"))!.Content);
    }

    [Fact]
    public void FileNames_AreAsciiSlugsWithSafeFallbacks()
    {
        // Letters with diacritics become plain ASCII. Punctuation and spaces collapse to single
        // hyphens, and the result is lowercased.
        Assert.Equal("cevapi-djuvec-2024", NoteFileName.Slugify("  Ćevapi & Đuveč, 2024! "));
        // "CON" is a reserved Windows device name, so it gets a "-1" suffix.
        Assert.Equal("con-1", NoteFileName.Slugify("CON"));
        // A title with no letters or digits falls back to a fixed name.
        Assert.Equal("bez-naslova", NoteFileName.Slugify("?!"));
        // The number argument appends a suffix such as -3 before the extension.
        Assert.Equal(("a-b.md", "a-b-3.md"), (NoteFileName.Create("A b"), NoteFileName.Create("A b", 3)));
    }

    [Fact]
    public async Task Paths_OutsideTheAreaRootAreRefused()
    {
        var resolver = new AreaPathResolver(_paths);
        // Backslashes become forward slashes, and leading and trailing separators are dropped.
        Assert.Equal("work/api", AreaPathResolver.Normalize("\\work\\api\\"));
        Assert.Equal(Path.Combine(_paths.Notes, "work", "a.md"), resolver.ResolveFile("/work/a.md"));
        Assert.Throws<ArgumentException>(() => resolver.ResolveFolder("../vault"));
        // A sibling whose name starts like the root is still outside it.
        Assert.Throws<ArgumentException>(() => resolver.ResolveFolder("../snippets2"));
        // "/" resolves to the area root itself, which is not a file.
        Assert.Throws<ArgumentException>(() => resolver.ResolveFile("/"));
        // The repository and the service refuse escaping paths as well.
        await Assert.ThrowsAsync<ArgumentException>(() => _repository.LoadAsync("../templates/default.md"));
        await Assert.ThrowsAsync<ArgumentException>(() => _notes.CreateAsync("../x", "Escape"));
    }

    [Fact]
    public void Serializer_RoundTripsTheHeaderAndKeepsForeignFields()
    {
        var note = new Note
        {
            Title = "Día: one", Tags = ["a", "b c"], Flagged = true, Content = "\nBody\n---\nmore",
            Created = new DateTime(2024, 3, 5, 14, 7, 9),
        };
        note.Fields["owner"] = "Ana";
        note.Fields["extra"] = new List<object> { "x", "y" };

        var text = _serializer.Serialize(note);
        var back = _serializer.Parse(text, "fallback");

        // Header keys carry a leading underscore and appear in this order. The title is quoted
        // because it contains a colon, and the created time has no time zone.
        Assert.StartsWith("---\n_title: 'Día: one'\n_tags: [a, b c]\n_created: 2024-03-05T14:07:09\n_flagged: true\n", text);
        Assert.Equal((note.Title, note.Content, note.Created, true), (back.Title, back.Content, back.Created, back.Flagged));
        Assert.Equal(note.Tags, back.Tags);
        // Foreign fields survive the round trip in insertion order.
        Assert.Equal(["owner", "extra"], back.Fields.Keys);
        Assert.Equal("Ana", back.Fields["owner"]);
        var bare = _serializer.Parse("just text", "name");
        // Without a header, the fallback name becomes the title and the whole text is the content.
        Assert.Equal(("name", "just text"), (bare.Title, bare.Content));
        var crlf = _serializer.Parse("---\r\n_title: ''\r\n---\r\nbody", "file");
        // A CRLF header is read too, and an empty title falls back to the given name.
        Assert.Equal(("file", "body"), (crlf.Title, crlf.Content));
        // An unclosed list in the header throws NoteFormatException.
        Assert.Throws<NoteFormatException>(() => _serializer.Parse("---\n_title: [open\n---\nx", "f"));
    }

    [Fact]
    public async Task LoadAll_ReportsAnUnreadableFileWithoutDroppingTheRest()
    {
        _root.Write("snippets/good.md", "---\n_title: Good\n---\n\nok");
        _root.Write("snippets/bad.md", "---\n_title: [open\n---\nx");
        // Files in a dot folder are skipped entirely: they are not loaded and not reported as
        // errors.
        _root.Write("snippets/.hidden/secret.md", "x");

        await _index.ReloadAsync();

        Assert.Equal("Good", Assert.Single(_index.Notes).Note.Title);
        // The bad file is reported by its relative path while the good one still loads.
        Assert.Equal("bad.md", Assert.Single(_index.Errors).RelativePath);
    }

    [Fact]
    public async Task Status_IsKeptOnlyForProjectsAndHandOffFieldsFollowIt()
    {
        // Status applies only to project notes, so this call is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _notes.SetStatusAsync("any.md", DocumentStatus.Done));
        var note = new Note { IsProject = true };
        note.Fields[NoteId.FieldName] = "id";
        note.Fields["owner"] = "Ana";

        // The hand-off text is trimmed and its newline turned into a space. Status fields go right
        // after _id, ahead of foreign fields.
        NoteStatus.Set(note, DocumentStatus.Out, new HandOff(" review\nplease ", "Bo", true));
        Assert.Equal(["_id", "_status", "_outFor", "_outTo", "_outReturn", "owner"], note.Fields.Keys);
        Assert.Equal(new HandOff("review please", "Bo", true), NoteStatus.GetHandOff(note));
        Assert.False(NoteStatus.IsClosed(note));

        // Setting Out again without a hand-off keeps the earlier recipient.
        NoteStatus.Set(note, DocumentStatus.Out);
        Assert.Equal("Bo", NoteStatus.GetOutTo(note));
        // Obsolete counts as closed and clears the hand-off recipient.
        NoteStatus.Set(note, DocumentStatus.Obsolete);
        Assert.Equal((DocumentStatus.Obsolete, true, null), (NoteStatus.Get(note), NoteStatus.IsClosed(note), NoteStatus.GetOutTo(note)));
        NoteStatus.Set(note, DocumentStatus.Draft);
        // Draft removes every status and hand-off field and leaves only _id and the foreign field.
        Assert.Equal(["_id", "owner"], note.Fields.Keys);

        Assert.True(NoteStatus.TryParse(" Working ", out var parsed) && parsed == DocumentStatus.Working);
        // Surrounding spaces are trimmed, but a numeric string is not accepted as a status.
        Assert.False(NoteStatus.TryParse("2", out _));
        Assert.Throws<InvalidOperationException>(() => NoteStatus.Set(new Note(), DocumentStatus.Done));
        var now = new DateTime(2024, 6, 30, 12, 0, 0);
        // 30.9 days counts as 30 whole days. That meets the threshold of 30, so 30 is returned; 29
        // days is below it and gives null.
        Assert.Equal(30, NoteStatus.StaleDays(new Note { IsProject = true, Updated = now.AddDays(-30.9) }, now, 30));
        Assert.Null(NoteStatus.StaleDays(new Note { IsProject = true, Updated = now.AddDays(-29) }, now, 30));
    }
}
