namespace Zaltavik.Core.Clipboard.SmartFolders;

/// <summary>The best language guess and its confidence score.</summary>
public sealed record LanguageGuess(string Id, int Score);
