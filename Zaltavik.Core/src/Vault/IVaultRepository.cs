/*
 * Vault counterpart of note storage: reads the vault's folder structure as VaultFolderInfo
 * entries, loads all notes or one by relative path, and saves, moves and deletes notes, each
 * asynchronous and cancellable. Unlike INoteRepository it offers no rename, and saving takes
 * overwriteExternalChanges, false by default.
 */
namespace Zaltavik.Core.Vault;

using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;

public interface IVaultRepository
{
    Task<IReadOnlyList<VaultFolderInfo>> GetStructureAsync(
        CancellationToken cancellationToken = default);

    Task<NoteLoadResult> LoadAllAsync(
        CancellationToken cancellationToken = default);

    Task<Note?> LoadAsync(
        string relativePath,
        CancellationToken cancellationToken = default);

    Task SaveAsync(
        Note note,
        bool overwriteExternalChanges = false,
        CancellationToken cancellationToken = default);

    Task MoveAsync(
        Note note,
        string newFolderPath,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(
        Note note,
        CancellationToken cancellationToken = default);
}
