/*
 * Exercises template handling against a real folder tree that is created for each test and deleted
 * afterwards. The constructor builds the root structure and then points the shared paths at it.
 * The folder assignments and the template service are built on those same paths, so anything
 * written under templates/ is visible to both. The tests cover four areas: creating notes from a
 * folder's template or the default, the template lifecycle including unreadable files, writing and
 * reading header fields, and filling placeholders with secrets kept only in vault notes.
 */
using Xunit;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Storage;

namespace Zaltavik.Tests;

public sealed class TemplatesTests : IDisposable
{
    private readonly TempFolder _root = new();
    private readonly RootFolderPaths _paths = new();
    private readonly NoteSerializer _serializer = new();
    private readonly FolderTemplateAssignments _assignments;
    private readonly TemplateService _templates;

    public TemplatesTests()
    {
        // A constructor cannot await, so the setup blocks here; the structure has to exist before
        // any test writes into templates/.
        new RootFolderService().EnsureStructureAsync(_root.Path).GetAwaiter().GetResult();
        _paths.Set(_root.Path);
        _assignments = new FolderTemplateAssignments(_paths);
        _templates = new TemplateService(_paths, _assignments, _serializer);
    }

    public void Dispose() => _root.Dispose();

    [Fact]
    public async Task NoteService_CreatesNotesFromTheFolderTemplateOrTheDefault()
    {
        _root.Write("templates/meeting.md",
            "---\n_name: Meeting\n_title: \"{{title}}\"\n_tags: [meeting]\nroom: \"{{folder}}\"\n---\n\n# {{title}}\n\n{{content}}\n");
        await _assignments.SetAsync("snippets", "work", "meeting.md");
        // With tagging turned on for the active workspace, new notes get an extra "AI" tag, which
        // is why the asserted tags end with it.
        var autoTag = new McpAutoTag();
        autoTag.Apply(new AppSettings
        {
            McpEnabled = true, ActiveWorkspace = "W",
            Workspaces = [new Workspace("W", _root.Path) { McpTagNewNotes = true }],
        });
        var repository = new NoteRepository(new AreaPathResolver(_paths), _serializer);
        var service = new NoteService(_templates, repository, new NoteFolderService(new AreaPathResolver(_paths), _assignments),
            new NoteIndex(repository), autoTag: autoTag);

        // "work/daily" has no assignment of its own, yet the saved note carries the meeting
        // template's tags, so the lookup climbs to the parent "work".
        var inherited = await service.CreateAsync("work/daily", "Standup", initialContent: "Notes {{x}}");
        var plain = await service.CreateAsync("other", "Loose", initialContent: "Text");

        var saved = await repository.LoadAsync(inherited.RelativePath!);
        Assert.Equal("Standup", saved!.Title);
        Assert.Equal(["meeting", "AI"], saved.Tags);
        // {{folder}} renders as the note's own folder, not the folder that holds the assignment.
        Assert.Equal("work/daily", saved.Fields["room"]);
        // The initial content is inserted for {{content}} but not expanded again, so "{{x}}"
        // survives literally.
        Assert.Equal("# Standup\n\nNotes {{x}}\n", saved.Content);
        // "other" has no assignment, so the default template applies and only the text plus a
        // newline remains.
        Assert.Equal("Text\n", (await repository.LoadAsync(plain.RelativePath!))!.Content);
    }

    [Fact]
    public async Task Templates_AreCreatedRenamedListedAndDeleted()
    {
        var first = await _templates.CreateTemplateAsync("Bug Report");
        var second = await _templates.CreateTemplateAsync("Bug Report");
        await _templates.RenameTemplateAsync(second, "Incident");
        await _assignments.SetAsync("snippets", "bugs", first);
        _root.Write("templates/broken.md", "---\n_name: [unclosed\n---\nx");

        var listed = await _templates.ListAsync();
        // A repeated name gets a "-2" suffix, and renaming changes only the display name, not the
        // file name.
        Assert.Equal(("bug-report.md", "bug-report-2.md"), (first, second));
        Assert.Contains(listed.Templates, t => t is { FileName: "bug-report-2.md", Name: "Incident" });
        Assert.Contains(listed.Templates, t => t is { FileName: "default.md", Name: "Default" });
        // The file with unclosed YAML is reported in Errors rather than listed as a template.
        Assert.Equal("broken.md", Assert.Single(listed.Errors).RelativePath);
        Assert.Equal("Bug Report", (await _templates.GetForFolderAsync("snippets", "bugs/open")).Name);

        await _templates.DeleteTemplateAsync(first);
        Assert.False(File.Exists(Path.Combine(_paths.Templates, first)));
        // Deleting a template also removes the assignments that point at it.
        Assert.Null(await _assignments.GetAsync("snippets", "bugs"));
        Assert.Equal("default.md", (await _templates.GetForFolderAsync("snippets", "bugs")).FileName);
        File.Delete(Path.Combine(_paths.Templates, "default.md"));
        // Even with default.md deleted, a template named "Default" is still returned.
        Assert.Equal("Default", (await _templates.GetForFolderAsync("snippets", "bugs")).Name);
    }

    [Fact]
    public void Fields_AreWrittenIntoTheHeaderAndReadBack()
    {
        const string text = "---\n_name: Card\nold: gone\n---\n\nBody {{content}}\n";
        var written = _templates.WriteFields(text,
        [
            new TemplateField("region", "eu", FieldDefinition.Choice(["eu", "us"])),
            new TemplateField("due", "", FieldDefinition.Date),
        ], "region");

        var set = _templates.ReadFields(written)!;
        Assert.Equal(["region", "due"], set.Fields.Select(f => f.Name));
        Assert.Equal(FieldDefinition.Choice(["eu", "us"]).Options, set.Fields[0].Definition.Options);
        Assert.Equal(FieldType.Date, set.Fields[1].Definition.Type);
        Assert.Equal("region", set.DefaultField);
        // The header is rewritten but the body after it is kept byte for byte.
        Assert.EndsWith("---\n\nBody {{content}}\n", written);
        Assert.Contains("_name: Card", written);
        Assert.Null(_templates.Validate(written));
        Assert.NotNull(_templates.Validate("---\nkey: [unclosed\n---\n"));
        // Invalid YAML makes Validate return an error and ReadFields return null.
        Assert.Null(_templates.ReadFields("---\nkey: [unclosed\n---\n"));
    }

    [Fact]
    public void CreateNote_FillsPlaceholdersAndKeepsSecretsOnlyInTheVault()
    {
        var template = new NoteTemplate
        {
            FileName = "t.md", Name = "T", DefaultField = "pin", Content = "{{content}}\n- [x] a\n- [ ] b\nat {{progress}}%\n",
            Fields = new()
            {
                ["_id"] = "template-id", ["pin"] = "", ["progress"] = 0L, ["summary"] = "{{content}}",
                ["_fields"] = new Dictionary<object, object?> { ["pin"] = new Dictionary<object, object?> { ["type"] = "secret" } },
            },
        };

        var plain = _templates.CreateNote(template, "N", "a", "- [x] c");
        var secret = _templates.CreateNote(template, "N", "a", null, toVault: true);

        // Progress counts checkboxes in the filled content: "c" and "a" are checked out of three,
        // so 2/3 rounds to 67.
        Assert.Equal("- [x] c\n- [x] a\n- [ ] b\nat 67%\n", plain.Content);
        Assert.Equal(67L, plain.Fields["progress"]);
        Assert.Equal("- [x] c", plain.Fields["summary"]);
        // The template's _id is not copied into the note.
        Assert.False(plain.Fields.ContainsKey("_id"));
        Assert.Equal(FieldType.Text, FieldDefinitions.Get(plain.Fields, "pin").Type);
        Assert.Equal("pin", NoteDefaultField.Get(plain));
        Assert.True(secret.IsVault);
        // The secret type of "pin" is kept only in the vault note; the plain note downgrades it to
        // text.
        Assert.Equal(FieldType.Secret, FieldDefinitions.Get(secret.Fields, "pin").Type);
    }
}
