namespace Zaltavik.Core.Models;

// A template is itself a note: it may carry system keys and its own data.
public sealed class NoteTemplate
{
    public string FileName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public OrderedDictionary<string, object?> Fields { get; set; } = new();
    public string Content { get; set; } = string.Empty;
    public string? DefaultField { get; set; }
}

public static class NoteTemplateExtensions
{
    // A template whose body is nothing but {{content}} is not structured;
    // anything else is.
    public static bool IsStructured(this NoteTemplate template)
        => !string.Concat(template.Content.Where(c => !char.IsWhiteSpace(c))).Equals("{{content}}", StringComparison.Ordinal);

    // Whether {{content}} sits inside a fenced block. A tilde fence may contain
    // a backtick fence and vice versa, so a fence closes only on its own kind.
    public static bool PutsContentInCodeBlock(this NoteTemplate template)
    {
        string? fence = null;

        // Splits on \n only, so a trailing \r stays on each line; Trim removes it before the fence
        // test.
        foreach (var line in template.Content.Split('\n'))
        {
            var trimmed = line.Trim();
            var kind = trimmed.StartsWith("```", StringComparison.Ordinal) ? "```"
                     : trimmed.StartsWith("~~~", StringComparison.Ordinal) ? "~~~"
                     : null;

            if (kind is not null)
                fence = fence is null ? kind : fence == kind ? null : fence;
            else if (fence is not null && trimmed.Contains("{{content}}", StringComparison.Ordinal))
                return true;
        }

        return false;
    }
}
