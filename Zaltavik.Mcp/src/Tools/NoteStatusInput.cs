using Zaltavik.Core.Models;

namespace Zaltavik.Mcp.Tools;

// Parses the status and hand-off tool parameters. Statuses stay text at this boundary (the
// contract): a missing one is no filter / unchanged, an unknown one is refused with the
// accepted spellings. Empty names in a list are skipped.
public static class NoteStatusInput
{
    public const string Values = "draft, working, done, out, obsolete";

    public static DocumentStatus? Parse(string? text)
    {
        // A null or blank status means no filter or no change, not an error.
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!NoteStatus.TryParse(text, out var status))
            throw new ModelContextProtocol.McpException("status must be one of: draft, working, done, out, obsolete.");
        return status;
    }

    public static List<DocumentStatus> ParseList(IEnumerable<string> texts)
        => (texts ?? []).Where(text => !string.IsNullOrWhiteSpace(text)).Select(text => Parse(text)!.Value).Distinct().ToList();

    // The hand-off as the contract's object (null while nothing is open).
    public static object? HandOffOutput(Note note)
    {
        var handOff = NoteStatus.GetHandOff(note);
        // @for is needed because "for" is a C# keyword; the JSON property is still named "for".
        return handOff is null ? null : new { @for = handOff.For, to = handOff.To, expectReturn = handOff.ExpectReturn };
    }
}
