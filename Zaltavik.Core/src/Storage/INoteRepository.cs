/*
 * Loads notes asynchronously, all at once into a NoteLoadResult or one by relative path with a
 * nullable result, and saves, moves, renames and deletes a Note. Saving takes
 * overwriteExternalChanges, false by default.
 */
namespace Zaltavik.Core.Storage;

using Zaltavik.Core.Models;

public interface INoteRepository
{
    Task<NoteLoadResult> LoadAllAsync(CancellationToken cancellationToken = default);

    Task<Note?> LoadAsync(string relativePath, CancellationToken cancellationToken = default);

    Task SaveAsync(Note note, bool overwriteExternalChanges = false, CancellationToken cancellationToken = default);

    Task MoveAsync(Note note, string newFolderPath, CancellationToken cancellationToken = default);

    Task RenameAsync(Note note, string newTitle, CancellationToken cancellationToken = default);

    Task DeleteAsync(Note note, CancellationToken cancellationToken = default);
}
