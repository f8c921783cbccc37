using Zaltavik.Core.Models;

namespace Zaltavik.Core.Storage;

/// <summary>
/// Signals a note file that is not in the expected format.
/// </summary>
public sealed class NoteFormatException : Exception
{
	/// <summary>Creates the exception.</summary>
	public NoteFormatException(string message, Exception? innerException = null) : base(message, innerException) { }
}
