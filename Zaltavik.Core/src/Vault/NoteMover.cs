using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Storage;

namespace Zaltavik.Core.Vault;

/// <summary>
/// Moves a note between the areas without the content — or a single secret inside it — ever existing
/// in a state that is not the full truth.
///
/// The steps here follow one rule: the source may only be deleted once the target's note
/// has been read back and compared. A failed write therefore leaves the note exactly where it was,
/// at most with an orphaned copy in the target.
/// </summary>
public sealed class NoteMover
{
    private readonly INoteRepository _notes;
    private readonly IVaultRepository _vault;
    private readonly INoteFolderService _noteFolders;
    private readonly INoteFolderService _vaultFolders;
    private readonly NoteIndex _index;

    public NoteMover(
        INoteRepository notes,
        IVaultRepository vault,
        INoteFolderService noteFolders,
        INoteFolderService vaultFolders,
        NoteIndex index)
    {
        _notes = notes;
        _vault = vault;
        _noteFolders = noteFolders;
        _vaultFolders = vaultFolders;
        _index = index;
    }

    /// <summary>Moves a normal note into the vault folder <paramref name="vaultFolder"/>.</summary>
    public async Task<Note> MoveToVaultAsync(
        string notePath, string vaultFolder, CancellationToken cancellationToken = default)
    {
        var original = await _notes.LoadAsync(notePath, cancellationToken) ??
                       throw new FileNotFoundException($"The note '{notePath}' no longer exists.", notePath);
        var folder = AreaPathResolver.Normalize(vaultFolder);
        var copy = Copy(original, folder, isVault: true);

        await _vaultFolders.EnsureAsync(folder, cancellationToken);
        await _vault.SaveAsync(copy, overwriteExternalChanges: false, cancellationToken);
        await VerifyAsync(() => _vault.LoadAsync(copy.RelativePath, cancellationToken), copy);

        _index.Update(copy);
        await _notes.DeleteAsync(original, cancellationToken);
        _index.Remove(original);
        return copy;
    }

    /// <summary>Moves a vault note back into the normal notes.</summary>
    public async Task<Note> MoveToNotesAsync(
        string vaultPath, string notesFolder, CancellationToken cancellationToken = default)
    {
        var original = await _vault.LoadAsync(vaultPath, cancellationToken) ??
                       throw new FileNotFoundException($"The note '{vaultPath}' no longer exists.", vaultPath);
        var folder = AreaPathResolver.Normalize(notesFolder);
        var copy = Copy(original, folder, isVault: false);

        // The moved note must not carry the vault back with it.
        NoteSecrets.RemoveSecretTypes(copy);

        await _noteFolders.EnsureAsync(folder, cancellationToken);
        await _notes.SaveAsync(copy, overwriteExternalChanges: false, cancellationToken);
        await VerifyAsync(() => _notes.LoadAsync(copy.RelativePath, cancellationToken), copy);

        _index.Update(copy);
        await _vault.DeleteAsync(original, cancellationToken);
        _index.Remove(original);
        return copy;
    }

    private static Note Copy(Note source, string folder, bool isVault)
    {
        var copy = new Note
        {
            FolderPath = folder,
            Title = source.Title,
            Tags = source.Tags.ToList(),
            Created = source.Created,
            CreatedBy = source.CreatedBy ?? string.Empty,
            Flagged = source.Flagged,
            Content = source.Content,
            IsVault = isVault,
        };

        foreach (var (key, value) in source.Fields)
        {
            copy.Fields[key] = value;
        }

        return copy;
    }

    private static async Task VerifyAsync(Func<Task<Note?>> load, Note expected)
    {
        var written = await load();
        if (written is null || written.Title != expected.Title || written.Content != expected.Content)
        {
            throw new IOException("The moved note could not be verified, so the original was kept.");
        }
    }
}
