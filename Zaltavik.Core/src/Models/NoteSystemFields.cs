/*
 * Names the keys kept out of user data: the type map, the default pointer, the id, the status and
 * the hand-off fields. NoteFieldText and NoteDefaultField skip these keys.
 */
namespace Zaltavik.Core.Models;

public static class NoteSystemFields
{
    public static bool IsReserved(string fieldName)
        => fieldName == "_fields"
            || fieldName == NoteDefaultField.FieldName
            || fieldName == NoteId.FieldName
            || fieldName == NoteStatus.FieldName
            || fieldName == NoteStatus.OutForFieldName
            || fieldName == NoteStatus.OutToFieldName
            || fieldName == NoteStatus.OutReturnFieldName
            // _location is the note's own storage pointer, never payload.
            || fieldName == NoteHeaderKeys.Location;
}
