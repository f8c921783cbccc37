/*
 * Checks relative paths sent by clients before they are used against the notes folder.
 * NormalizeNotePath and NormalizeFolderPath both go through NormalizeSegments, which refuses
 * rooted or colon-bearing paths and bad segments, and returns a forward-slash path with empty
 * segments dropped. Every refusal is an McpException, and IsAllowedRelativePath turns that into a
 * boolean. HasReparsePoint is a separate check against the real filesystem, because string checks
 * alone cannot see links.
 */
namespace Zaltavik.Mcp;

using System;
using System.IO;
using ModelContextProtocol;
using Zaltavik.Core.Storage;

public static class McpPathGuard
{
    /// <summary>
    /// Any segment equal to this name, in any letter case, is refused, so nothing under it can be
    /// reached through these paths.
    /// </summary>
    public const string AttachmentsFolder = "_attachments";

    /// <summary>
    /// Every refusal uses this one message, so callers cannot tell which check failed.
    /// </summary>
    private const string NotAllowed = "Path is not allowed. Only Markdown notes inside the notes folder are available; the vault is never accessible.";

    /// <returns>The canonical slash-separated path relative to the notes root.</returns>
    public static string NormalizeNotePath(string path)
    {
        var normalized = NormalizeSegments(path, allowEmpty: false);
        // The extension is checked after normalization, so "a\b.MD" becomes "a/b.MD" and passes,
        // while "a/b.txt" is refused.
        if (!normalized.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            throw new McpException(NotAllowed);
        return normalized;
    }

    /// <returns>The canonical slash-separated path relative to the notes root, or empty for the root.</returns>
    public static string NormalizeFolderPath(string path) => NormalizeSegments(path, allowEmpty: true);

    public static bool IsAllowedRelativePath(string relativePath)
    {
        try
        {
            // The normalized result is discarded, because only whether it throws matters; a blank
            // path counts as allowed.
            NormalizeSegments(relativePath, allowEmpty: true);
            return true;
        }
        catch (McpException)
        {
            return false;
        }
    }

    /// <summary>True if any existing part of the relative path is a symlink or junction,
    /// which could point outside the notes folder.</summary>
    public static bool HasReparsePoint(string notesRoot, string relativePath)
    {
        var current = Path.GetFullPath(notesRoot);
        // Builds the path one segment at a time from the full root, so a link in any ancestor
        // folder is caught, not only one at the leaf; segments that do not exist yet fail the
        // Exists test and are passed over.
        foreach (var part in relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            try
            {
                if ((File.Exists(current) || Directory.Exists(current))
                    && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                    return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A segment whose attributes cannot be read is treated like a link, so the caller
                // refuses it.
                return true;
            }
        }
        return false;
    }

    private static string NormalizeSegments(string path, bool allowEmpty)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            // Blank input means the root for folders but is refused for notes.
            if (!allowEmpty) throw new McpException(NotAllowed);
            return string.Empty;
        }
        // Any colon is refused outright, which covers drive-qualified forms on every platform.
        if (path.StartsWith('/') || path.StartsWith('\\')
            || path.Contains(':') || Path.IsPathRooted(path))
            throw new McpException(NotAllowed);

        var invalid = Path.GetInvalidFileNameChars();
        // Backslashes become slashes before splitting, and RemoveEmptyEntries turns "a//b" into
        // the segments "a" and "b".
        var segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            // Segments ending in a space or dot are refused because Windows drops those
            // characters, which would let "notes." reach "notes". This also refuses "." and "..".
            if (HiddenPaths.IsHiddenName(segment)
                || segment.EndsWith(' ') || segment.EndsWith('.')
                || segment.IndexOfAny(invalid) >= 0
                || segment.Equals(AttachmentsFolder, StringComparison.OrdinalIgnoreCase))
                throw new McpException(NotAllowed);
        }

        var joined = string.Join('/', segments);
        // A path made only of separators, such as "//", is not blank but has no segments, so it
        // ends up empty here and is refused for notes.
        if (joined.Length == 0 && !allowEmpty) throw new McpException(NotAllowed);
        return joined;
    }
}
