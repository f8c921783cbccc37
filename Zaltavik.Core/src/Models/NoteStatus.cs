using Zaltavik.Core.Localization;

namespace Zaltavik.Core.Models;

// Colors belong to the client, not here: the workflow words are the contract;
// how they look is each renderer's business.
//
// The hand-off (_outFor, _outTo, _outReturn) sits beside _status as separate
// fields rather than inside a composite value.
public static class NoteStatus
{
    public const string FieldName = "_status";
    public const string OutForFieldName = "_outFor";
    public const string OutToFieldName = "_outTo";
    public const string OutReturnFieldName = "_outReturn";
    public const int DefaultStaleDays = 30;
    public const int MaxOutTextLength = 500;

    public static string Key(DocumentStatus status) => status.ToString().ToLowerInvariant();

    public static string Label(DocumentStatus status) => Loc.T($"status.{Key(status)}");

    public static bool TryParse(string? text, out DocumentStatus status)
    {
        status = DocumentStatus.Draft;
        // Numeric text is refused, so "2" never maps to an enum value by its number.
        return text is not null
            && Enum.TryParse(text.Trim(), ignoreCase: true, out status)
            && Enum.IsDefined(status)
            && !int.TryParse(text.Trim(), out _);
    }

    /// <summary>
    /// A note that is not a project, or has an unreadable status, reads as Draft.
    /// </summary>
    public static DocumentStatus Get(Note note)
        => note.IsProject
            && note.Fields.TryGetValue(FieldName, out var value)
            && TryParse(value?.ToString(), out var status)
                ? status
                : DocumentStatus.Draft;

    public static string? GetOutFor(Note note) => GetOutText(note, OutForFieldName);

    public static string? GetOutTo(Note note) => GetOutText(note, OutToFieldName);

    /// <summary>
    /// Accepts a stored true or the text "true" in any case; only an Out document can expect a
    /// return.
    /// </summary>
    public static bool GetExpectReturn(Note note)
        => Get(note) == DocumentStatus.Out
            && note.Fields.TryGetValue(OutReturnFieldName, out var value)
            && (value is true || value is string text && text.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));

    public static HandOff? GetHandOff(Note note)
        => Get(note) == DocumentStatus.Out
            ? new(GetOutFor(note), GetOutTo(note), GetExpectReturn(note))
            : null;

    // Obsolete, and out with no return expected, are settled rather than
    // mid-job.
    public static bool IsClosed(Note note) => IsClosed(Get(note), GetExpectReturn(note));

    /// <summary>
    /// Draft, Working and Done are never closed, nor is Out while a return is expected.
    /// </summary>
    public static bool IsClosed(DocumentStatus status, bool expectReturn)
        => status == DocumentStatus.Obsolete || status == DocumentStatus.Out && !expectReturn;

    public static void Set(Note note, DocumentStatus status, HandOff? handOff = null)
    {
        if (!note.IsProject)
            throw new InvalidOperationException("Only a project document has a status.");

        // Draft is the absent state. Storing it would make every project that
        // never chose a status look as though it had.
        if (status == DocumentStatus.Draft)
        {
            Clear(note);
            return;
        }

        // Read before the write, so that re-setting Out with no hand-off keeps the hand-off
        // already stored.
        var wasOut = Get(note) == DocumentStatus.Out;
        Put(note, FieldName, Key(status));
        if (status != DocumentStatus.Out)
            RemoveOutFields(note);
        else if (handOff is not null)
            WriteHandOff(note, handOff);
        else if (!wasOut)
            RemoveOutFields(note);
    }

    public static void SetHandOff(Note note, HandOff handOff)
    {
        if (Get(note) != DocumentStatus.Out)
            throw new InvalidOperationException("Only an out document can say where it went.");
        WriteHandOff(note, handOff);
    }

    public static void Clear(Note note)
    {
        note.Fields.Remove(FieldName);
        RemoveOutFields(note);
    }

    // Days since the document last changed, for a document that is still in
    // play and has been quiet too long. Null while the threshold is disabled,
    // the document has no timestamp, or it changed within the threshold. The
    // caller supplies now.
    public static int? StaleDays(Note note, DateTime now, int thresholdDays)
    {
        // Done, Out and Obsolete are never stale; a threshold of zero or less turns the check
        // off.
        if (thresholdDays <= 0 || Get(note) is DocumentStatus.Done or DocumentStatus.Out or DocumentStatus.Obsolete)
            return null;

        var changed = note.Updated ?? note.Created;
        if (changed is null)
            return null;

        // Rounds down to whole days: 30.9 days is 30, which is still stale against a threshold of
        // 30.
        var days = (int)Math.Floor((now - changed.Value).TotalDays);
        return days < thresholdDays ? null : days;
    }

    static string? GetOutText(Note note, string field)
        => Get(note) == DocumentStatus.Out
            && note.Fields.TryGetValue(field, out var value)
            && value?.ToString()?.Trim() is { Length: > 0 } text
                ? text
                : null;

    static void WriteHandOff(Note note, HandOff handOff)
    {
        PutOrRemove(note, OutForFieldName, Clean(handOff.For));
        PutOrRemove(note, OutToFieldName, Clean(handOff.To));
        // False is stored as absence rather than as false.
        PutOrRemove(note, OutReturnFieldName, handOff.ExpectReturn ? true : null);
    }

    static void RemoveOutFields(Note note)
    {
        note.Fields.Remove(OutForFieldName);
        note.Fields.Remove(OutToFieldName);
        note.Fields.Remove(OutReturnFieldName);
    }

    static string? Clean(string? text)
    {
        // Line breaks become spaces so a hand-off stays on one line; the text is capped at 500
        // characters.
        var trimmed = text?.ReplaceLineEndings(" ").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return null;
        return trimmed.Length <= MaxOutTextLength ? trimmed : trimmed[..MaxOutTextLength];
    }

    static void PutOrRemove(Note note, string name, object? value)
    {
        if (value is null)
            note.Fields.Remove(name);
        else
            Put(note, name, value);
    }

    // Replacement keeps the key's place. A new key goes right after the
    // nearest key that precedes it in Order, or first when none is present.
    static void Put(Note note, string name, object value)
    {
        if (note.Fields.ContainsKey(name))
        {
            note.Fields[name] = value;
            return;
        }

        var index = 0;
        for (var i = Array.IndexOf(Order, name) - 1; i >= 0; i--)
        {
            if (note.Fields.ContainsKey(Order[i]))
            {
                // For example, adding _outTo when only _id and _status exist places it right after
                // _status.
                index = note.Fields.IndexOf(Order[i]) + 1;
                break;
            }
        }

        note.Fields.Insert(index, name, value);
    }

    static readonly string[] Order =
    [
        NoteId.FieldName, FieldName, OutForFieldName, OutToFieldName, OutReturnFieldName,
    ];
}
