namespace Zaltavik.Core.Settings;

//<summary>
// Implements the MCP document switches.
// </summary>
public readonly record struct McpWriteSwitches(bool AllowCreate, bool AllowEdit, bool SwitchedOff);

//<summary>
// Implements the MCP settings rules.
// </summary>
public static class McpSettingsRules
{
    /// <summary>
    /// Tag used when none is configured; it must pass IsValidTag, so it may not contain commas or
    /// control characters.
    /// </summary>
    public const string DefaultTag = "AI";

    //<summary>
    // Implements normalize tag.
    // </summary>
    public static string? NormalizeTag(string? tag)
    {
        // Trimming first means "  AI " normalizes to "AI", while whitespace-only input becomes
        // null.
        var normalized = tag?.Trim();
        return IsValidTag(normalized) ? normalized : null;
    }

    //<summary>
    // Determines whether valid tag.
    // </summary>
    public static bool IsValidTag(string? tag) =>
        !string.IsNullOrWhiteSpace(tag) &&
        !tag.Any(c => c == ',' || char.IsControl(c));

    //<summary>
    // Determines whether rejected tag.
    // </summary>
    public static bool IsRejectedTag(string? tag) =>
        !string.IsNullOrWhiteSpace(tag) && !IsValidTag(tag.Trim());

    //<summary>
    // Implements enforce.
    // </summary>
    public static McpWriteSwitches Enforce(
        bool allowCreate,
        bool allowEdit,
        string? tag) =>
        NormalizeTag(tag) is null
            ? new McpWriteSwitches(false, false, allowCreate || allowEdit)
            : new McpWriteSwitches(allowCreate, allowEdit, false);
}
