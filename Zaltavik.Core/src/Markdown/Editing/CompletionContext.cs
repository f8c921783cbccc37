/*
 * Records a detected completion's kind, its absolute start offset and its typed query.
 */
namespace Zaltavik.Core.Markdown.Editing;

public sealed record CompletionContext(CompletionKind Kind, int Start, string Query);
