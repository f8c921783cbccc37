using System;
using System.Collections.Generic;
using System.Linq;
using Zaltavik.Core.Search;

namespace Zaltavik.Core.Markdown.Editing;

/// <summary>
/// An entry of the "/" menu: an insert with caption keys (resolved by the UI).
/// <paramref name="Insert"/> may contain the <see cref="SlashMenu.CaretMarker"/>,
/// where the caret is placed after the insert.
/// </summary>
public sealed record SlashItem(
  string Id, string LabelKey, string Insert, IReadOnlyList<string> Keywords,
  string? Language = null);

/// <summary>
/// The catalogue of the "/" menu and the ordering of entries by the text after "/".
/// </summary>
public static class SlashMenu
{
  /// <summary>
  /// The marker of the caret position in <see cref="SlashItem.Insert"/>; removed on insert.
  /// </summary>
  public const string CaretMarker = "$|$";

  /// <summary>Identifier of the footnote item for numbering after an insert.</summary>
  public const string FootnoteId = "footnote";

  /// <summary>Identifier of the reference-link item for creating the definition after an insert.</summary>
  public const string ReferenceLinkId = "reflink";

  /// <summary>Identifier of the image item.</summary>
  public const string ImageId = "image";

  /// <summary>
  /// Entries by a query (the text after "/", diacritic-free): the language entry that
  /// matches it exactly, then those whose keyword starts with it, then those that
  /// contain it. An empty query gives the base entries in order.
  /// </summary>
  public static IReadOnlyList<SlashItem> Filter(string query)
  {
    var q = SearchTextNormalizer.Normalize(query);
    // An empty query shows only the base entries; language fences appear only when the user types
    // something.
    if (q.Length == 0) return BaseItems;

    var all = BaseItems.Concat(LanguageItems).ToList();
    // A language entry whose tag equals the query exactly is placed first, e.g. "js" puts the "js"
    // fence above other "js…" matches.
    var language = LanguageItems
      .Where(i => i.Language == q);
    var starts = all.Where(i => i.Keywords.Any(k => k.StartsWith(q, StringComparison.Ordinal)));
    var contains = all.Where(i => i.Keywords.Any(k => k.Contains(q, StringComparison.Ordinal)));
    // An item can qualify in several groups; Distinct keeps its first, highest-ranked place.
    return [.. language.Concat(starts).Concat(contains).Distinct()];
  }

  /// <summary>
  /// Removes the <see cref="CaretMarker"/> from the insert and computes where to put the caret; without
  /// a marker the caret goes to the end of the insert.
  /// </summary>
  public static (string Text, int Caret) ResolveCaret(string insert)
  {
    var index = insert.IndexOf(CaretMarker, StringComparison.Ordinal);
    // Example: "[$|$]()" becomes "[]()" with the caret at 1.
    return index < 0 ? (insert, insert.Length) : (insert.Remove(index, CaretMarker.Length), index);
  }

  /// <summary>
  /// The order here is the menu order for an empty query and the tie order within each ranked
  /// group.
  /// </summary>
  private static readonly SlashItem[] BaseItems =
  [
    new("h1", "slash.heading1", "# ", ["h1", "heading", "title", "naslov"]),
    new("h2", "slash.heading2", "## ", ["h2", "heading", "title", "naslov"]),
    new("h3", "slash.heading3", "### ", ["h3", "heading", "title", "naslov"]),
    new("h4", "slash.heading4", "#### ", ["h4", "heading", "title", "naslov"]),
    new("h5", "slash.heading5", "##### ", ["h5", "heading", "title", "naslov"]),
    new("h6", "slash.heading6", "###### ", ["h6", "heading", "title", "naslov"]),
    new("bullet", "slash.bullet", "- ", ["bullet", "list", "ul", "lista"]),
    new("numbered", "slash.numbered", "1. ", ["numbered", "number", "list", "ol", "lista", "brojevi"]),
    new("task", "slash.task", "- [ ] ", ["task", "todo", "checkbox", "zadatak"]),
    new("code", "slash.code", "```\n" + CaretMarker + "\n```", ["code", "fence", "kod"]),
    new("table", "slash.table",
      "| " + CaretMarker + " |  |  |\n| --- | --- | --- |\n|  |  |  |\n|  |  |  |",
      ["table", "tablica"]),
    new("quote", "slash.quote", "> ", ["quote", "blockquote", "citat"]),
    new("divider", "slash.divider", "---\n", ["divider", "rule", "line", "hr", "crta"]),
    new("link", "slash.link", "[" + CaretMarker + "]()", ["link", "url", "poveznica"]),
    new("image", "slash.image", "![" + CaretMarker + "]()", ["image", "img", "picture", "slika"]),
    new(FootnoteId, "slash.footnote", "[^1]", ["footnote", "note", "fusnota"]),
    new(ReferenceLinkId, "slash.referenceLink", "[" + CaretMarker + "][1]",
      ["reference", "reflink", "link", "poveznica"]),
  ];

  /// <summary>
  /// One language entry per syntax-highlighted language from
  /// <see cref="CodeLanguages.All"/>: the supported language, the submitted keyword, and
  /// its markdown code-fence tag.
  /// </summary>
  private static readonly SlashItem[] LanguageItems = CodeLanguages.All
    .Select(l => new SlashItem("code-" + l, "slash.codeLanguage",
      "```" + l + "\n" + CaretMarker + "\n```", [l, "code", "kod"], l))
    .ToArray();
}
