namespace Zaltavik.Core.Models;

/// <summary>نویسندهٔ پیشنهادی یک یادداشت؛ هم خودِ یادداشت هم قالبش این معنا را رعایت می‌کند.</summary>
public interface INoteAuthor
{
    /// <summary>
    /// Null when no author is suggested.
    /// </summary>
    string? Name { get; }
}
