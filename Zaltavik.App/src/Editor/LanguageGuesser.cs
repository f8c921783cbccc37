using System.Collections.Generic;
using Zaltavik.Core.Clipboard.SmartFolders;

namespace Zaltavik.App.Editor;

/// <summary>
/// Maps Zaltavik's shared code detector onto the highlighting keys
/// <see cref="EditorHighlighting"/> reads: richtext "lang:sql", the markdown fence
/// "```sql" and plain text "sql" all use the same tag.
/// </summary>
public static class LanguageGuesser
{
    /// <summary>
    /// Keys are detector ids, values are highlighting names; TypeScript shares the JavaScript
    /// definition.
    /// </summary>
    private static readonly Dictionary<string, string> Highlighting = new()
    {
        ["sql"] = "SQL",
        ["json"] = "Json",
        ["xml"] = "XML",
        ["html"] = "HTML",
        ["csharp"] = "C#",
        ["java"] = "Java",
        ["javascript"] = "JavaScript",
        ["typescript"] = "JavaScript",
        ["powershell"] = "PowerShell",
        ["css"] = "CSS",
    };

    public static string? Guess(string text)
    {
        var guess = CodeLanguageDetector.Detect(text);
        // Null when nothing was detected or the detected id has no highlighting entry here.
        return guess != null && Highlighting.TryGetValue(guess.Id, out var language) ? language : null;
    }
}
