using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Settings;

namespace Zaltavik.Core.Storage;

/// <summary>
/// Creates, renames and deletes individual documents. Stateless beyond its injected collaborators.
/// </summary>
public sealed class NoteService
{
    private readonly ITemplateService _templates;
    private readonly INoteRepository _repository;
    private readonly INoteFolderService _folders;
    private readonly NoteIndex _index;
    private readonly bool _isProject;
    private readonly McpAutoTag? _autoTag;

    public NoteService(
        ITemplateService templates,
        INoteRepository repository,
        INoteFolderService folders,
        NoteIndex index,
        bool isProject = false,
        McpAutoTag? autoTag = null)
    {
        _templates = templates;
        _repository = repository;
        _folders = folders;
        _index = index;
        _isProject = isProject;
        _autoTag = autoTag;
    }

    private string Area => _isProject ? "projects" : "snippets";

    /// <summary>Creates a document in <paramref name="folderPath"/>; the folder gets its own template when it has one.</summary>
    public async Task<Note> CreateAsync(string folderPath, string title, NoteTemplate? template = null, string? initialContent = null, CancellationToken cancellationToken = default)
    {
        var folder = AreaPathResolver.Normalize(folderPath);
        await _folders.EnsureAsync(folder, cancellationToken);

        template ??= await _templates.GetForFolderAsync(Area, folder, cancellationToken);
        var note = _templates.CreateNote(template, title, folder, initialContent);
        note.IsProject = _isProject;

        // Tag every new document with the configured source tag, if any, so its origin shows. Idempotent for a
        // case-insensitive match.
        var autoTag = _autoTag?.Tag;
        // The tag is added only once, compared case-insensitively in the current culture.
        if (autoTag is not null && !note.Tags.Contains(autoTag, StringComparer.CurrentCultureIgnoreCase))
            note.Tags.Add(autoTag);

        // The document is written before it is indexed, so the index never lists a document whose
        // save failed.
        await _repository.SaveAsync(note, cancellationToken: cancellationToken);
        _index.Update(note);
        return note;
    }

    /// <summary>Renames a document, moving its file to match the new title without changing its folder.</summary>
    public async Task<Note> RenameAsync(string relativePath, string newTitle, CancellationToken cancellationToken = default)
    {
        var note = await LoadRequiredAsync(relativePath, cancellationToken);
        await _repository.RenameAsync(note, newTitle, cancellationToken);
        // The old path is removed from the index before the note is re-added under its new path;
        // otherwise the stale entry would remain next to the new one.
        ReplaceInIndex(relativePath, note);
        return note;
    }

    /// <summary>Moves a document to a different folder, updating the index in place.</summary>
    public async Task<Note> MoveAsync(string relativePath, string folderPath, CancellationToken cancellationToken = default)
    {
        var note = await LoadRequiredAsync(relativePath, cancellationToken);
        var folder = AreaPathResolver.Normalize(folderPath);
        await _folders.EnsureAsync(folder, cancellationToken);

        await _repository.MoveAsync(note, folder, cancellationToken);
        ReplaceInIndex(relativePath, note);
        return note;
    }

    /// <summary>Adds or removes a tag, saving and refreshing the index.</summary>
    public async Task<Note> SetTagAsync(string relativePath, string tag, bool present, CancellationToken cancellationToken = default)
    {
        var note = await LoadRequiredAsync(relativePath, cancellationToken);
        // Every case-insensitive match is removed first, so adding never duplicates a tag and
        // removing clears every variant of it.
        note.Tags.RemoveAll(t => string.Equals(t, tag, StringComparison.CurrentCultureIgnoreCase));
        if (present)
            note.Tags.Add(tag);

        await _repository.SaveAsync(note, cancellationToken: cancellationToken);
        _index.Update(note);
        return note;
    }

    /// <summary>
    /// Flags or unflags a document, saved as the <c>_flagged</c> header flag so it travels with the file.
    /// </summary>
    public async Task<Note> SetFlaggedAsync(string relativePath, bool flagged, CancellationToken cancellationToken = default)
    {
        var note = await LoadRequiredAsync(relativePath, cancellationToken);
        note.Flagged = flagged;

        await _repository.SaveAsync(note, cancellationToken: cancellationToken);
        _index.Update(note);
        return note;
    }

    /// <summary>
    /// Sets a project document's status and saves it. A status describes a project document, so this only
    /// makes sense for one in the projects area.
    /// </summary>
    public async Task<Note> SetStatusAsync(string relativePath, DocumentStatus status, CancellationToken cancellationToken = default)
    {
        // Fails before loading, so calling this on a snippet service touches no file.
        if (!_isProject)
            throw new InvalidOperationException("Only a project document has a status.");

        var note = await LoadRequiredAsync(relativePath, cancellationToken);
        NoteStatus.Set(note, status, null);

        await _repository.SaveAsync(note, cancellationToken: cancellationToken);
        _index.Update(note);
        return note;
    }

    /// <summary>Hands a project document off: sets its status to out with the given hand-off and saves it.</summary>
    public async Task<Note> HandOffAsync(string relativePath, HandOff handOff, CancellationToken cancellationToken = default)
    {
        if (!_isProject)
            throw new InvalidOperationException("Only a project document has a status.");

        var note = await LoadRequiredAsync(relativePath, cancellationToken);
        NoteStatus.Set(note, DocumentStatus.Out, handOff);

        await _repository.SaveAsync(note, cancellationToken: cancellationToken);
        _index.Update(note);
        return note;
    }

    /// <summary>Deletes a document's file and drops it from the index.</summary>
    public async Task DeleteAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        var note = await LoadRequiredAsync(relativePath, cancellationToken);
        await _repository.DeleteAsync(note, cancellationToken);
        _index.Remove(relativePath, false, _isProject);
    }

    private async Task<Note> LoadRequiredAsync(string relativePath, CancellationToken cancellationToken) =>
        await _repository.LoadAsync(relativePath, cancellationToken)
        ?? throw new FileNotFoundException($"The note '{relativePath}' no longer exists.", relativePath);

    private void ReplaceInIndex(string oldRelativePath, Note note)
    {
        _index.Remove(oldRelativePath, false, _isProject);
        _index.Update(note);
    }
}
