/*
 * Describes one share link: its token, the workspace, the area and the path of the shared note, a
 * display title, and when it was created, when it expires and when it was last opened.
 */
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Sharing;

public sealed class ShareLink
{
    public string Token { get; set; } = string.Empty;
    public string Workspace { get; set; } = string.Empty;

    // The note's workspace-relative path and area.
    public NoteArea Area { get; set; }
    public string NotePath { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public DateTime? LastOpenedUtc { get; set; }

    /// <summary>
    /// A null ExpiresUtc never expires. The check is inclusive, so a link whose expiry equals
    /// nowUtc already counts as expired.
    /// </summary>
    public bool IsExpired(DateTime nowUtc) => ExpiresUtc is { } expires && expires <= nowUtc;
}
