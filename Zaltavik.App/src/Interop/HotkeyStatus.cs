/*
 * Five hotkey outcomes with no explicit values, so Registered is the default zero.
 */
namespace Zaltavik.App.Interop;

public enum HotkeyStatus
{
	Registered,
	Cleared,
	Invalid,
	Duplicate,
	InUse
}
