/*
 * Three workspace edit modes with no explicit values, so New is the default zero.
 */
namespace Zaltavik.App.Views;

public enum WorkspaceEditMode
{
	New,
	OpenExisting,
	Edit
}
