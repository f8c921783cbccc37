/*
 * Fourteen node kinds with no explicit values, so NotesRoot is zero and GroupHeader is thirteen.
 */
namespace Zaltavik.App.ViewModels;

public enum NodeKind
{
	NotesRoot,
	NotesFolder,
	ClipboardRoot,
	SmartGroup,
	SmartFolder,
	TemplatesRoot,
	VaultRoot,
	VaultFolder,
	ProjectsRoot,
	ProjectsFolder,
	ProjectBin,
	ProjectOut,
	ProjectOutGroup,
	GroupHeader
}
