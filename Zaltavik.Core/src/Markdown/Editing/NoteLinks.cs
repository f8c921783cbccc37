using System;
using System.Collections.Generic;
using System.Linq;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;

namespace Zaltavik.Core.Markdown.Editing;

/// <summary>
/// A target candidate for a note link: a display title and a path within an Area root.
/// </summary>
public sealed record LinkTarget(string Title, string Path, NoteArea Area = NoteArea.Snippets);

/// <summary>
/// Filtering of targets for the picker in note links
/// (title and path, diacritic-free, contains) and generation of relative paths.
/// </summary>
public static class NoteLinks
{
  /// <summary>
  /// Orders the targets: titles that start with the query, then those that contain it,
  /// then those that match by path only; alphabetically within each group.
  /// </summary>
  public static IReadOnlyList<LinkTarget> Filter(
    IEnumerable<LinkTarget> targets, string query, int max = 50)
  {
    // Query, titles and paths pass through the same normalization, so ordinal comparison then
    // behaves as diacritic-free matching.
    var q = SearchTextNormalizer.Normalize(query.Trim());
    var scored = targets.Select(t => (
      Target: t,
      Title: SearchTextNormalizer.Normalize(t.Title),
      Path: SearchTextNormalizer.Normalize(t.Path)));

    // An empty query lists every target alphabetically by title, up to max.
    if (q.Length == 0)
      return [.. scored.OrderBy(x => x.Title, StringComparer.Ordinal).Take(max).Select(x => x.Target)];

    return
    [
      ..scored
        .Where(x => x.Title.Contains(q, StringComparison.Ordinal) ||
                    x.Path.Contains(q, StringComparison.Ordinal))
        .OrderBy(x => x.Title.StartsWith(q, StringComparison.Ordinal) ? 0
                   : x.Title.Contains(q, StringComparison.Ordinal) ? 1 : 2)
        .ThenBy(x => x.Title, StringComparer.Ordinal)
        .Take(max)
        .Select(x => x.Target)
    ];
  }

  /// <summary>
  /// Computes the relative path from the note <paramref name="from"/> (area-relative path;
  /// <c>null</c>/empty for the root) to the target <paramref name="target"/> (area-relative path).
  /// Returns an address using forward slashes with spaces (and other markup-sensitive
  /// characters) escaped so that the renderer's URL sanitization does not reject a file name that
  /// contains a space. When the areas differ, both addresses are resolved against Zaltavik root.
  /// </summary>
  public static string RelativePath(
    string? from,
    string target,
    NoteArea fromArea = NoteArea.Snippets,
    NoteArea targetArea = NoteArea.Snippets)
  {
    var targetPath = target.Replace('\\', '/').Split('/', StringSplitOptions.None);
    var sourcePath = from is null
      ? []
      : from.Replace('\\', '/').Split('/', StringSplitOptions.None)[..^1];
    if (fromArea != targetArea)
    {
      // Across areas both paths are prefixed with their area folder, so the link climbs to the
      // shared root and descends into the target area.
      targetPath = [NoteAreas.FolderName(targetArea), .. targetPath];
      sourcePath = [NoteAreas.FolderName(fromArea), .. sourcePath];
    }
    var common = 0;
    while (common < sourcePath.Length &&
           common < targetPath.Length - 1 &&
           string.Equals(sourcePath[common], targetPath[common], StringComparison.OrdinalIgnoreCase))
      common += 1;
    // Example: from "a/b/n.md" to "a/c/t.md" has common 1, giving "../c/t.md".
    var parts = Enumerable.Repeat("..", sourcePath.Length - common)
      .Concat(targetPath[common..]);
    return Escape(string.Join('/', parts));
  }

  private static string Escape(string path)
    => path.Replace("%", "%25")
      .Replace(" ", "%20")
      .Replace("(", "%28")
      .Replace(")", "%29")
      .Replace("<", "%3C")
      .Replace(">", "%3E");
}
