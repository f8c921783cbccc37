/*
 * Four paste outcomes; three begin with Copied, and Pasted is the default zero.
 */
namespace Zaltavik.App.Interop;

public enum PasteResult
{
	Pasted,
	CopiedOnly,
	CopiedTargetElevated,
	CopiedFocusFailed
}
