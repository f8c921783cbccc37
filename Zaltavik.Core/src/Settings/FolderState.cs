/*
 * Four folder states: Missing, Empty, Workspace and NotEmpty; Missing is the default.
 */
namespace Zaltavik.Core.Settings;

public enum FolderState
{
    Missing,

    Empty,

    Workspace,

    NotEmpty
}
