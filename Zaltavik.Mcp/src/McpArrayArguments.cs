using System.Text.Json;
using ModelContextProtocol;

namespace Zaltavik.Mcp;

/// <summary>
/// Client-supplied arguments that must be a JSON array, normalized to one before the call.
/// </summary>
/// <remarks>
/// The MCP schema generator names every required parameter in the server-wide "required array
/// cannot be empty" error, so the tool can no longer say which argument is not an array.
/// A bare string in place of a one-item array is the common slip (seen in production,
/// <c>search_items(tags="snippets")</c>) and is accepted as one. A present non-array value
/// is refused here with a plain message naming the argument; an omitted or null one is left
/// to the framework so the schema error keeps being the one for a genuinely missing argument.
/// </remarks>
public static class McpArrayArguments
{
    /// <summary>
    /// Names of arguments that must be string arrays; search_items also takes status as a list,
    /// every other tool only tags.
    /// </summary>
    private static string[] ListArguments(string tool) => tool switch
    {
        "search_items" => ["status", "tags"],
        _ => ["tags"]
    };

    public static void Normalize(string tool, IDictionary<string, JsonElement>? arguments)
    {
        if (arguments is null)
            return;
        foreach (var name in ListArguments(tool))
        {
            if (!arguments.TryGetValue(name, out var value))
                continue;
            switch (value.ValueKind)
            {
                // Left as is so the framework's own missing-argument error still applies.
                case JsonValueKind.Undefined or JsonValueKind.Null:
                    continue;
                case JsonValueKind.String:
                    // Rewritten in place, so the tool and the request record see the one-item
                    // array; "sql" becomes ["sql"].
                    arguments[name] = JsonSerializer.SerializeToElement(new[] { value.GetString()! });
                    break;
                // An array holding any non-string, or nested arrays, falls to the default and is
                // refused.
                case JsonValueKind.Array when value.EnumerateArray().All(v => v.ValueKind is JsonValueKind.String):
                    break;
                default:
                    throw new McpException(name + " must be a list of strings, e.g. [\"one\", \"two\"], or a single string.");
            }
        }
    }
}
