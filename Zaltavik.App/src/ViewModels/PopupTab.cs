/*
 * Three popup tabs with no explicit values, so an unset PopupTab equals Clipboard.
 */
namespace Zaltavik.App.ViewModels;

public enum PopupTab
{
	Clipboard,
	Notes,
	Vault
}
