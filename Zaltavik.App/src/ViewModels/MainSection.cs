/*
 * Six main sections; an unset MainSection equals Notes, the first member, at zero.
 */
namespace Zaltavik.App.ViewModels;

public enum MainSection
{
	Notes,
	Projects,
	Vault,
	Clipboard,
	Templates,
	Search
}
