namespace Zaltavik.Core.Models;

/// <summary>A document's progress: the <b>done</b> + <b>total</b> of its GFM checkboxes outside code
/// (a list item holding <c>[ ]</c>/<c>[x]</c>/<c>[X]</c>, indentation acknowledged); <see cref="WriteTo"/>
/// writes the percentage into the <c>progress</c> field as a plain number, so it sorts as one.</summary>
public readonly record struct TaskProgress(int Done, int Total)
{
    /// <summary>
    /// With no checkboxes, Percent is 0 rather than a division by zero.
    /// </summary>
    public bool HasTasks => Total > 0;

    /// <summary>0–100, rounded.</summary>
    public int Percent => Total is 0 ? 0 : (int)Math.Round(100.0 * Done / Total, MidpointRounding.AwayFromZero);

    /// <summary>The body's GFM checkbox lines. A list item (<c>-</c>/<c>*</c>/<c>+</c> or <c>1.</c>/<c>1)</c>)
    /// carrying <c>[ ]</c>/<c>[x]</c>/<c>[X]</c>, outside any <c>```</c>/<c>~~~</c> fence —
    /// indentation acknowledged, so a sub-item counts too; anything after the box is ignored.</summary>
    public static TaskProgress Count(string markdown)
    {
        // fence holds the opening marker of the open code block, or null when outside one.
        int done = 0, total = 0; string? fence = null;
        foreach (var line in markdown.Split('\n'))
        {
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal))
            {
                // Only a marker of the same kind closes a fence. A "~~~" inside a "```" block
                // leaves the block open. Any text after the marker, such as a language name, is
                // ignored.
                var os = trimmed[..3]; fence = fence is null ? os : fence == os ? null : fence; continue;
            }
            if (fence is not null) continue;
            // Matched against the untrimmed line. The pattern's leading \s* absorbs indentation,
            // so nested items count.
            var m = Checkbox.Match(line);
            if (!m.Success) continue;
            total++;
            // Both "x" and "X" count as done; only a space is open. For example, 2 done out of 3
            // gives Percent 67.
            if (m.Groups["mark"].Value != " ") done++;
        }
        return new TaskProgress(done, total);
    }

    /// <summary>
    /// The box must follow the list marker and at least one space. "-[x]" and plain "[x]" lines are
    /// not counted.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Checkbox = new(
        @"^\s*(?:[-*+]|\d+[.)])\s+\[(?<mark>[ xX])\]",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>The one name for the field a note's progress is written into — <c>progress</c>.</summary>
    public const string FieldName = "progress";

    /// <summary>Is <paramref name="name"/> that field? <see cref="WriteTo"/> writes it.</summary>
    public static bool IsProgressField(string name) =>
        name.Equals(FieldName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Writes <paramref name="content"/>'s checkbox progress into <paramref name="fields"/>'
    /// <c>progress</c> field (a number) and returns the progress (when the
    /// field is declared and the document has checkboxes); leaves the fields untouched and returns
    /// <c>null</c> otherwise (no such field, or no checkboxes).</summary>
    public static TaskProgress? WriteTo(IDictionary<string, object> fields, string content)
    {
        // The existing key is reused with its own casing, so a field named "Progress" is
        // overwritten in place rather than duplicated.
        var name = fields.Keys.FirstOrDefault(IsProgressField);
        if (name is null) return null;
        var progress = Count(content);
        if (!progress.HasTasks) return null;
        // Stored as long, so the field holds a plain number.
        fields[name] = (long)progress.Percent;
        return progress;
    }
}
