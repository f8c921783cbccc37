/*
 * Two dashboard pages; Project comes first, so it is the default zero, not Start.
 */
namespace Zaltavik.App.Views;

public enum DashboardPage
{
	Project,
	Start
}
