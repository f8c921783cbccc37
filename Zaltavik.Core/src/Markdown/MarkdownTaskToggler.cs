/*
 * Flips the checkbox of the index-th task-list item, counted in document order by Markdig, between
 * unchecked and x, returning the new text or null when the index is out of range.
 */
using Markdig;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;

namespace Zaltavik.Core.Markdown;

public static class MarkdownTaskToggler
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .DisableHtml()
        .Build();

    public static string? Toggle(string markdown, int index)
    {
        if (index < 0) return null;
        var task = Markdig.Markdown.Parse(markdown, Pipeline).Descendants<TaskList>().ElementAtOrDefault(index);
        if (task is null) return null;
        // Only the single character after '[' is replaced.
        var start = task.Span.Start + 1;
        return start < markdown.Length && markdown[task.Span.Start] == '['
            ? $"{markdown.AsSpan(0, start)}{(task.Checked ? " " : "x")}{markdown.AsSpan(start + 1)}"
            : null;
    }
}
