/*
 * How a note opens; NotSet is zero, so an uninitialised value holds it.
 */
namespace Zaltavik.Core.Settings;

public enum NoteOpenMode
{
    NotSet,

    Edit,

    Preview
}
