using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Storage;

namespace Zaltavik.Core.Vault;

/// <summary>
/// Creates, renames, moves and deletes individual vault notes, keeping the index in step — the vault
/// counterpart of <see cref="NoteService"/>.
/// </summary>
public sealed class VaultNoteService
{
    private const string Area = "vault";

    private readonly ITemplateService _templates;
    private readonly IVaultRepository _repository;
    private readonly INoteFolderService _folders;
    private readonly NoteIndex _index;

    public VaultNoteService(
        ITemplateService templates,
        IVaultRepository repository,
        INoteFolderService folders,
        NoteIndex index)
    {
        _templates = templates;
        _repository = repository;
        _folders = folders;
        _index = index;
    }

    /// <summary>Creates a vault note in <paramref name="folderPath"/>; the folder gets its own template when it has one.</summary>
    public async Task<Note> CreateAsync(string folderPath, string title, NoteTemplate? template = null, string? initialContent = null, CancellationToken cancellationToken = default)
    {
        var folder = AreaPathResolver.Normalize(folderPath);
        await _folders.EnsureAsync(folder, cancellationToken);

        template ??= await _templates.GetForFolderAsync(Area, folder, cancellationToken);
        var note = _templates.CreateNote(template, title, folder, initialContent, toVault: true);

        // Written before it is indexed, so the index never lists a note whose save failed.
        await _repository.SaveAsync(note, cancellationToken: cancellationToken);
        _index.Update(note);
        return note;
    }

    /// <summary>
    /// Renames a vault note. Vault file names are random, so only the title changes and the path stays.
    /// </summary>
    public async Task<Note> RenameAsync(string relativePath, string newTitle, CancellationToken cancellationToken = default)
    {
        var note = await LoadRequiredAsync(relativePath, cancellationToken);
        note.Title = newTitle.Trim();

        await _repository.SaveAsync(note, cancellationToken: cancellationToken);
        _index.Update(note);
        return note;
    }

    /// <summary>Moves a vault note to a different vault folder, updating the index in place.</summary>
    public async Task<Note> MoveAsync(string relativePath, string folderPath, CancellationToken cancellationToken = default)
    {
        var note = await LoadRequiredAsync(relativePath, cancellationToken);
        var folder = AreaPathResolver.Normalize(folderPath);
        await _folders.EnsureAsync(folder, cancellationToken);

        // The index drops vault entries only by note, so the old entry is named by a note at the old path.
        var before = new Note { FolderPath = note.FolderPath, FileName = note.FileName, IsVault = true };
        await _repository.MoveAsync(note, folder, cancellationToken);
        _index.Remove(before);
        _index.Update(note);
        return note;
    }

    /// <summary>
    /// Flags or unflags a vault note, saved as the <c>_flagged</c> header flag inside the encrypted file.
    /// </summary>
    public async Task<Note> SetFlaggedAsync(string relativePath, bool flagged, CancellationToken cancellationToken = default)
    {
        var note = await LoadRequiredAsync(relativePath, cancellationToken);
        note.Flagged = flagged;

        await _repository.SaveAsync(note, cancellationToken: cancellationToken);
        _index.Update(note);
        return note;
    }

    /// <summary>Deletes a vault note's file and drops it from the index.</summary>
    public async Task DeleteAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        var note = await LoadRequiredAsync(relativePath, cancellationToken);
        await _repository.DeleteAsync(note, cancellationToken);
        _index.Remove(note);
    }

    private async Task<Note> LoadRequiredAsync(string relativePath, CancellationToken cancellationToken) =>
        await _repository.LoadAsync(relativePath, cancellationToken)
        ?? throw new FileNotFoundException($"The note '{relativePath}' no longer exists.", relativePath);
}
