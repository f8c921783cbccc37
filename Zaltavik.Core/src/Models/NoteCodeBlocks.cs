/*
 * Pulls fenced code blocks out of note text in one pass, line by line. At most one fence is open
 * at a time, and it is tracked with its language and the label line last seen outside any block.
 * The block's lines collect in a shared buffer, which AddBlock joins when the fence closes or the
 * text ends.
 */
namespace Zaltavik.Core.Models;

public static class NoteCodeBlocks
{
    const int MaxTitleLength = 80;

    // Every fenced block in the content, in order, with the nearest line above
    // it that reads like a label.
    public static IReadOnlyList<NoteCodeBlock> Get(string content)
    {
        var blocks = new List<NoteCodeBlock>();
        var code = new List<string>();
        // Null outside a block. Inside one, it holds the three-character opener, so a backtick
        // block closes only on a backtick line and a tilde block only on a tilde line.
        string? fence = null;
        var language = string.Empty;
        var title = string.Empty;
        var caption = string.Empty;

        foreach (var line in content.ReplaceLineEndings("\n").Split('\n'))
        {
            var trimmed = line.TrimStart();
            var isFence = trimmed.StartsWith("```", StringComparison.Ordinal)
                || trimmed.StartsWith("~~~", StringComparison.Ordinal);

            if (fence is null)
            {
                if (isFence)
                {
                    fence = trimmed[..3];
                    // Keeps the first word after the fence, stripped of fence marks and braces:
                    // "```csharp title" gives "csharp", and "~~~{python}" gives "python".
                    language = trimmed[3..].Trim().Split(' ', '\t')[0].Trim('`', '~', '{', '}');
                    title = caption;
                    caption = string.Empty;
                    code.Clear();
                }
                else if (trimmed.Length > 0)
                {
                    // Blank lines leave the last label in place, so a label can sit several blank
                    // lines above its fence.
                    caption = CleanTitle(trimmed);
                }
            }
            else if (isFence && trimmed.StartsWith(fence, StringComparison.Ordinal)
                && trimmed.Trim(fence[0]).Length == 0)
            {
                // A closing line may hold nothing but fence characters, so "```js" inside a block
                // stays code.
                AddBlock(blocks, language, title, code);
                fence = null;
            }
            else
            {
                code.Add(line);
            }
        }

        // A block left open at the end of the text is still kept.
        if (fence is not null) AddBlock(blocks, language, title, code);
        return blocks;
    }

    static void AddBlock(List<NoteCodeBlock> blocks, string language, string title, List<string> code)
    {
        var text = string.Join('\n', code).Trim('\n').TrimEnd();
        // Leading and trailing empty lines are removed, and a block with no text left is dropped.
        if (text.Length > 0) blocks.Add(new(language, title, text));
    }

    static string CleanTitle(string line)
    {
        // For example, "## Install:" becomes "Install".
        var title = line.TrimStart('#', '>', '-', '*', ' ').TrimEnd(':', ' ');
        return title.Length <= MaxTitleLength ? title : title[..MaxTitleLength];
    }
}
