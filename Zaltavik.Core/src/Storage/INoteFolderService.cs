/*
 * Asynchronous, cancellable operations on note folders addressed by path strings: listing them,
 * and creating, ensuring, renaming, moving and deleting one. Rename and move return a string, and
 * delete takes deleteContents, false by default.
 */
namespace Zaltavik.Core.Storage;

public interface INoteFolderService
{
    Task<IReadOnlyList<string>> ListAsync(CancellationToken cancellationToken = default);

    Task CreateAsync(string folderPath, CancellationToken cancellationToken = default);

    Task EnsureAsync(string folderPath, CancellationToken cancellationToken = default);

    Task<string> RenameAsync(string folderPath, string newName, CancellationToken cancellationToken = default);

    Task<string> MoveAsync(string folderPath, string newParentPath, CancellationToken cancellationToken = default);

    Task DeleteAsync(string folderPath, bool deleteContents = false, CancellationToken cancellationToken = default);
}
