namespace Zaltavik.Core.Search;

/// <summary>
/// منطقه‌ای که جستجو در آن انجام می‌شود.
/// </summary>
[Flags]
public enum SearchScope
{
    /// <summary>
    /// Bit flags starting at 1, so None is not a named value and scopes combine.
    /// </summary>
    Notes = 1,

    Clipboard = 1 << 1,

    Vault = 1 << 2,

    Projects = 1 << 3,

    /// <summary>
    /// Covers every scope; any new scope must also be added here.
    /// </summary>
    All = Notes | Clipboard | Vault | Projects
}

/// <summary>
/// بخش‌هایی از یادداشت که در آنها جستجو می‌شود.
/// </summary>
[Flags]
public enum SearchIn
{
    None = 0,

    /// <summary>
    /// Flags that combine; All must list every field.
    /// </summary>
    Title = 1,

    Content = 1 << 1,

    Tags = 1 << 2,

    Fields = 1 << 3,

    Folder = 1 << 4,

    All = Title | Content | Tags | Fields | Folder
}

public enum AdvancedSortOrder
{
    Relevance,

    Title,

    Updated,

    Created,

    Folder
}

/// <summary>
/// The part of a note where the search term matched.
/// </summary>
public enum SearchMatch
{
    Title,

    Tags,

    FieldsOrFolder,

    Content,

    /// <summary>
    /// The query had no terms to match.
    /// </summary>
    NoTerms
}

public enum SearchTermMode
{
    All,

    /// <summary>
    /// Any matches a note holding at least one term; All requires every term.
    /// </summary>
    Any
}

public enum SearchDateKind
{
    Updated,
    Created
}
