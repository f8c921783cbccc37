using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;

namespace Zaltavik.Mcp.Tools;

// The single gate for reading or reporting on one snippet and its attached files, used by every
// tool that turns a path from the model into content. Inside a narrowed focus only the focused
// document is reachable; asks elsewhere refuse with the focus named, never state outside it.
public static class NoteAccess
{
    private const string NotAllowed =
        "Path is not allowed. Only Markdown snippets inside the snippets folder are available; the vault is never accessible.";

    public static async Task<Note> LoadAsync(NoteServices services, string path, CancellationToken cancellationToken)
    {
        var relativePath = McpPathGuard.NormalizeNotePath(path);
        // The focus is checked on the normalized path before anything touches the disk, so a
        // refusal names the focus and reveals nothing about files outside it.
        if (services.Narrowing is { } narrowedTo && !narrowedTo.AllowsDocument(relativePath))
            throw narrowedTo.Outside();
        try
        {
            // Only the exception matters here: ResolveFile throws ArgumentException for a path
            // outside the allowed area, and its result is not used.
            services.Resolver.ResolveFile(relativePath);
        }
        catch (ArgumentException)
        {
            // The resolver's message is replaced with one fixed text, so a refusal says nothing
            // about what exists.
            throw new ModelContextProtocol.McpException(NotAllowed);
        }

        // An extra check on top of ResolveFile: nothing reads a file that crosses a reparse point.
        if (McpPathGuard.HasReparsePoint(services.Resolver.Root, relativePath))
            throw new ModelContextProtocol.McpException(NotAllowed);

        try
        {
            // A missing file comes back as null and is reported as not found with a hint, which
            // differs from a refusal.
            return await services.Repository.LoadAsync(relativePath, cancellationToken)
                ?? throw new ModelContextProtocol.McpException(
                    $"Item not found: {relativePath}. Use search_items to find the path.");
        }
        catch (NoteFormatException error)
        {
            throw new ModelContextProtocol.McpException($"The item cannot be read: {error.Message}");
        }
        catch (IOException)
        {
            // IO and access errors get one generic retryable message, so no file system detail
            // reaches the model.
            throw new ModelContextProtocol.McpException("The item cannot be read right now (file access problem). Try again later.");
        }
        catch (UnauthorizedAccessException)
        {
            throw new ModelContextProtocol.McpException("The item cannot be read right now (file access problem). Try again later.");
        }
    }
}
