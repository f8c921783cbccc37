/*
 * Immutable record of whether tool calls are locked to one project, with an optional notice and
 * scope; None is the unlocked default.
 */
namespace Zaltavik.Mcp;

public sealed record ProjectFocusState(bool Locked, string? Project, string? Notice, FocusScope? Scope = null)
{
    public static ProjectFocusState None { get; } = new(false, null, null);

    /// <summary>"free" or "locked".</summary>
    public string Mode => Locked ? "locked" : "free";
}
