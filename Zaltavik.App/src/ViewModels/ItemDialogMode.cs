namespace Zaltavik.App.ViewModels;

/// <summary>
/// What the item dialog is opened to do: move or create an entry.
/// </summary>
public enum ItemDialogMode
{
	Move,
	MoveFolder,
	New,
	NewFromText,
	/// <summary>Creating a template or a project: the dialog keeps its form-only size.</summary>
	CreateTemplate,
	CreateProject
}
