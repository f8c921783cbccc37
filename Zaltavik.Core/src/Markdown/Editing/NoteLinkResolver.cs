using System;
using System.Collections.Generic;
using System.Linq;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Markdown.Editing;

/// <summary>
/// A link encoding a note by its <c>Area</c> and path: the path is relative to the area
/// root and includes the extension (<c>saved/snippet/javascript/logger.md</c>).
/// </summary>
public sealed record ResolvedNoteLink(NoteArea Area, string Path);

/// <summary>
/// Resolves the relative links between notes and generates them. Absolute
/// addresses (<c>scheme:</c>, <c>//host</c>, <c>/...</c>) are not note links.
/// </summary>
public static class NoteLinkResolver
{
  /// <summary>
  /// Resolves a relative address into note coordinates; <c>null</c> for an address
  /// that is not a note link. <paramref name="fromPath"/> is the area-relative path of
  /// the note containing the link (forward slashes; empty at the root).
  /// </summary>
  public static ResolvedNoteLink? Resolve(string? fromPath, NoteArea from, string href)
    => Candidates(fromPath, from, href).FirstOrDefault();

  /// <summary>
  /// All candidate note links in precedence order, starting with the path
  /// relative to the note itself. A cross-Area link such as
  /// <c>../../../projects/project.md</c> only reaches its target from a different
  /// depth, so an unmatched direct path falls back to the source Area root and, for
  /// <see cref="NoteArea.Projects"/>, the note's top-level project folder.
  /// </summary>
  public static IReadOnlyList<ResolvedNoteLink> Candidates(
    string? fromPath, NoteArea from, string href)
  {
    // The note's own file name is dropped, so only its containing folders remain; a null or root
    // path gives no folders.
    var folders = fromPath is null
      ? new List<string>()
      : fromPath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
          .SkipLast(1).ToList();

    var candidates = new List<ResolvedNoteLink>();
    // Folder sets are tried in order: the note's own folder, then the top-level project folder for
    // Projects notes nested two or more deep, then the area root.
    var folderSets = new List<List<string>> { folders };
    if (from == NoteArea.Projects && folders.Count > 1)
      folderSets.Add(folders.Take(1).ToList());
    // The root fallback is added only when the note is below the root, so a root note yields a
    // single attempt.
    if (folders.Count > 0) folderSets.Add([]);
    foreach (var alternative in folderSets)
    {
      var candidate = ResolveFrom(alternative, from, href);
      // Different fallbacks can resolve to the same note; records compare by value, so duplicates
      // are skipped and the first position is kept.
      if (candidate is not null && !candidates.Contains(candidate))
        candidates.Add(candidate);
    }
    return candidates;
  }

  private static ResolvedNoteLink? ResolveFrom(List<string> folders, NoteArea from, string href)
  {
    var target = href.Trim();
    // Query and fragment are cut before unescaping, so an encoded '#' or '?' in a file name stays
    // part of the name.
    var queryOrFragment = target.IndexOfAny(['#', '?']);
    if (queryOrFragment >= 0) target = target[..queryOrFragment];
    // A colon anywhere marks a scheme or drive-qualified address; such links and rooted paths are
    // not resolved.
    if (target.Length == 0 || target.Contains("://", StringComparison.Ordinal)
        || target.Contains(':') || target.StartsWith('/') || target.StartsWith('\\'))
      return null;
    try
    {
      target = Uri.UnescapeDataString(target);
    }
    catch (UriFormatException)
    {
      // A malformed percent escape makes the link unresolvable instead of throwing to the caller.
      return null;
    }
    target = target.Replace('\\', '/');

    if (!target.EndsWith(".md", StringComparison.OrdinalIgnoreCase) &&
        !target.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
      return null;

    // Resolution starts above the area folder, so enough ".." segments climb out of it and can
    // name another area by its folder.
    var path = new List<string> { NoteAreas.FolderName(from) };
    path.AddRange(folders);
    foreach (var part in target.Split('/', StringSplitOptions.RemoveEmptyEntries))
    {
      if (part == ".") continue;
      // Extra ".." past the top is ignored rather than failing; "../../../x.md" from a one-folder
      // note still lands at the top.
      if (part == "..") { if (path.Count > 0) path.RemoveAt(path.Count - 1); continue; }
      path.Add(part);
    }
    if (path.Count < 1) return null;
    var area = NoteAreas.FromFolderName(path[0]);
    if (area is null) return null;
    // A link that names only an area folder has no file inside it and is rejected.
    if (path.Count < 2) return null;
    return new ResolvedNoteLink(area.Value, string.Join('/', path.Skip(1)));
  }
}
