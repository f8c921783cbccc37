/*
 * Two card sizes; Full comes first, so it is the default zero.
 */
namespace Zaltavik.App.Views;

public enum DashboardCardSize
{
	Full,
	Compact
}
