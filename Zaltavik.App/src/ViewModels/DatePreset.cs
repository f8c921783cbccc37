/*
 * Six date presets; Any is the default zero and Custom is the last member.
 */
namespace Zaltavik.App.ViewModels;

public enum DatePreset
{
	Any,
	Today,
	Last7Days,
	Last30Days,
	ThisYear,
	Custom
}
