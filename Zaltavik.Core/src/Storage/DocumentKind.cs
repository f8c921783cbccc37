namespace Zaltavik.Core.Storage;

/// <summary>
/// نوع سند.
/// </summary>
public enum DocumentKind
{
    /// <summary>
    /// The kind of a document, kept alongside its status.
    /// </summary>
    Analysis,

    Plan,

    Summary,

    Decision,

    Note,

    Specification
}
