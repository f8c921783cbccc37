namespace Zaltavik.Core.Models;

// The keys written at the top of a note. _createdBy and _updatedBy are
// signatures - who wrote the note - rather than the note itself.
//
// Case variants (_CreatedBy, _Title) are other keys than these constants;
// this layer only says what a header key is.
public static class NoteHeaderKeys
{
    public const string Title = "_title";
    public const string Tags = "_tags";
    public const string Created = "_created";
    public const string Updated = "_updated";
    public const string Flagged = "_flagged";
    public const string CreatedBy = "_createdBy";
    public const string UpdatedBy = "_updatedBy";
    public const string Location = "_location";
    public const string DeletedAt = "_deletedAt";
    public const string HistoryKind = "_historyKind";

    /// <summary>
    /// Only these five are note keys; signature, location and deletion keys are kept apart from
    /// them.
    /// </summary>
    public static bool IsNoteKey(string key)
        => key is Title or Tags or Created or Updated or Flagged;

    public static bool IsSignatureKey(string key)
        => key is CreatedBy or UpdatedBy;
}
