using System.Text.Json;

namespace Zaltavik.Mcp;

/// <summary>
/// Whether a call says where it works. With a project in focus, a call that could mean snippets or
/// projects must say so, instead of the focus deciding behind its back (spec 10.6, S15); with nothing
/// in focus a call without a kind may ask the user, so only a kind guarantees it reaches a project.
/// </summary>
/// <remarks>
/// Which tools need this is one closed list (spec 0 item 11.4): a tool that gains this input follows
/// this file. <c>create_item</c>, <c>get_template</c> and <c>search_items</c> also accept the narrower
/// <c>kind</c>, which names a project type and therefore implies area=projects.
/// </remarks>
public static class McpAreaRule
{
    /// Tools whose call must say where it works: the ones that also take a narrower <c>kind</c>, in
    /// which case that kind names the place and the instruction may be left out.
    private static readonly HashSet<string> WithKind = new(StringComparer.Ordinal)
    {
        "create_item",
        "get_template",
        "search_items"
    };

    /// Tools without a kind, so the instruction is always needed.
    private static readonly HashSet<string> WithoutKind = new(StringComparer.Ordinal)
    {
        "create_folder",
        "list_folders",
        "get_item",
        "update_item"
    };

    /// <summary>
    /// Throws only for listed tools; every other tool passes through untouched.
    /// </summary>
    public static void Check(string tool, IDictionary<string, JsonElement>? arguments, McpSession session)
    {
        var needsKind = WithKind.Contains(tool);
        if (!needsKind && !WithoutKind.Contains(tool))
            return;
        // No workspace in focus: the call will be a refusal, and that is the instruction to give.
        if (session.Refusal is not null)
            return;
        // Any non-blank kind is enough here; whether it names a real kind is left to the tool.
        if (needsKind && !string.IsNullOrWhiteSpace(Text(arguments, "kind")))
            return;

        // evenWithoutFocus makes the area required even when no project is in focus, unlike the
        // check tools do themselves.
        session.RequireAreaGiven(Text(arguments, "area"), evenWithoutFocus: true);
    }

    private static string? Text(IDictionary<string, JsonElement>? arguments, string name)
    {
        // A non-string area or kind counts as absent, so a number or array falls through to the
        // area requirement.
        if (arguments is null || !arguments.TryGetValue(name, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }
}
