namespace Zaltavik.App.ViewModels;

/// <summary>
/// A note's tag, as the row renders it: the text, and whether it is the tag that switched the MCP
/// server to this note. That tag is set apart, so the card can show which tag made the switch.
/// </summary>
public sealed record TagItem(string Text, bool IsMcp);
