namespace Zaltavik.App.ViewModels;

/// <summary>
/// What the item dialog is opened to do: move or create an entry.
/// </summary>
public enum ItemDialogMode
{
	Move,
	MoveFolder,
	New,
	NewFromText
}
