using System.IO;

namespace Zaltavik.Core.Storage;

/// <summary>A note was changed on disk after it was loaded.</summary>
public sealed class NoteConflictException : IOException
{
	/// <summary>Creates the exception for the note at <paramref name="relativePath"/>.</summary>
	public NoteConflictException(string relativePath)
		: base($"The note '{relativePath}' was changed outside the app since it was loaded.")
	{
		// The path is kept separately so callers can find the note without parsing the message.
		RelativePath = relativePath;
	}

	/// <summary>The path of the conflicting note.</summary>
	public string RelativePath { get; }
}
