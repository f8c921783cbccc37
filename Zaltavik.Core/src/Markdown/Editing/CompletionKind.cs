namespace Zaltavik.Core.Markdown.Editing;

/// <summary>نوعِ پیشنهادِ تکمیل خودکار.</summary>
public enum CompletionKind
{
    /// <summary>
    /// Names the source of an autocomplete suggestion.
    /// </summary>
    Slash,

    FenceLanguage,

    NoteLinkTitle,

    NoteLinkPath
}
