/*
 * Builds an McpRequestEntry that describes one tool call: the tool, workspace, an argument
 * summary, success, a message, the client, and an action and subject from McpActionDescription.
 * Every string passes through Clean, which replaces control characters with spaces and truncates.
 * Note text arguments are reduced to a character count.
 */
namespace Zaltavik.Mcp;

using System;
using System.Linq;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using Zaltavik.Core.Settings;

public static class McpRequestRecorder
{
    private const int MaxValueChars = 120;
    private const int MaxMessageChars = 300;

    public static string DescribeArguments(System.Collections.Generic.IDictionary<string, JsonElement>? arguments)
    {
        if (arguments is null || arguments.Count == 0) return string.Empty;
        // For example, {"path":"a.md","content":"hello"} gives "path=a.md; content=(5 chars)".
        return string.Join("; ", arguments.Select(a => a.Key + "=" + DescribeValue(a.Key, a.Value)));
    }

    /// <summary>
    /// The version is appended when present, as in "Client 1.2", and the result is capped at 80
    /// characters.
    /// </summary>
    public static string DescribeClient(Implementation? client) =>
        client is null || string.IsNullOrWhiteSpace(client.Name)
            ? string.Empty
            : Clean(string.IsNullOrWhiteSpace(client.Version)
                ? client.Name
                : $"{client.Name} {client.Version}", 80);

    public static McpRequestEntry Create(
        string tool,
        string? workspace,
        System.Collections.Generic.IDictionary<string, JsonElement>? arguments,
        CallToolResult? result,
        Exception? error,
        Implementation? client = null)
    {
        // This local helper reads a string argument by name. A missing or non-string argument
        // gives null, so the action and subject lookups never see raw JSON.
        string? Argument(string name) =>
            arguments is not null
            && arguments.TryGetValue(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

        // A call counts as failed if it threw or if the tool returned an error result.
        var failed = error is not null || result?.IsError == true;
        // Only McpException messages are kept word for word, and any other exception becomes a
        // generic text. An error result gives its first text block, or an empty string if it has
        // none.
        var message = error is not null
            ? error is ModelContextProtocol.McpException ? error.Message : "The request failed."
            : result?.IsError == true
                ? result.Content.OfType<TextContentBlock>().Select(t => t.Text).FirstOrDefault() ?? string.Empty
                : string.Empty;

        var action = McpActionDescription.ActionFor(tool, Argument("area"), Argument("kind"));
        // Argument is passed as a delegate, so the subject lookup can read whichever arguments the
        // tool has.
        var subject = McpActionDescription.SubjectFor(tool, Argument);
        return new(
            DateTimeOffset.Now,
            Clean(tool, 80),
            Clean(workspace ?? string.Empty, 80),
            Clean(DescribeArguments(arguments), 600),
            !failed,
            Clean(message, MaxMessageChars),
            DescribeClient(client),
            Clean(action, 80),
            Clean(subject, MaxValueChars));
    }

    // The request, never the note: content stays private, so text arguments
    // are only counted.
    private static readonly System.Collections.Generic.HashSet<string> TextArguments = new(StringComparer.OrdinalIgnoreCase)
    {
        "content", "append", "values",
    };

    private static string DescribeValue(string name, JsonElement value)
    {
        if (TextArguments.Contains(name))
        {
            var chars = value.ValueKind == JsonValueKind.String
                ? (value.GetString()?.Length ?? 0)
                : value.GetRawText().Length;
            return $"({chars} chars)";
        }
        return Clean(value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText(), MaxValueChars);
    }

    private static string Clean(string text, int max)
    {
        var safe = new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        // Length is measured after substitution. A 130-character value with max 120 keeps its
        // first 120 characters and adds "…", for 121 in total.
        return safe.Length > max ? safe[..max] + "…" : safe;
    }
}
