/*
 * Checks whether a root path exists and asynchronously ensures its folder structure.
 */
namespace Zaltavik.Core.Storage;

public interface IRootFolderService
{
    bool Exists(string rootPath);

    Task EnsureStructureAsync(string rootPath, CancellationToken cancellationToken = default);
}
