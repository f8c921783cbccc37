/*
 * Workspace name and path errors; None, the zero value, means no error.
 */
namespace Zaltavik.Core.Settings;

public enum WorkspaceError
{
    None,
    NameEmpty,
    NameTaken,
    PathEmpty,
    PathNotAbsolute,
    PathTaken
}
