using System.Text.Json;
using Zaltavik.Core.Localization;

namespace Zaltavik.Core.Settings;

// Names what an agent calls into, in words the log can show.
public static class McpActionDescription
{
    /// <summary>The action name for a tool call: the <c>_snippet</c> fossils are read as the current nouns, and the scope carries on.</summary>
    public static string ActionFor(string tool, string? area, string? kind)
    {
        // A null tool gives an empty name rather than throwing.
        string name = (tool ?? string.Empty).Replace("_snippet", "_item", StringComparison.Ordinal);
        string? normalized = area?.Trim().ToLowerInvariant();
        // A kind with no area implies the projects scope.
        if (string.IsNullOrEmpty(normalized) && !string.IsNullOrWhiteSpace(kind))
        {
            normalized = "projects";
        }

        // Only these three scopes are appended; any other area value leaves the bare tool name,
        // e.g. "get_item.snippets" but just "get_item" for "vault".
        return normalized is "snippets" or "projects" or "all" ? $"{name}.{normalized}" : name;
    }

    /// <summary>
    /// The noun a tool call was about — its first argument that names something.
    /// `search_items` can be scoped to a folder with no query at all; that's the folder.
    /// </summary>
    public static string SubjectFor(string tool, Func<string, string?> argument)
    {
        // Keys are tried in order and the first non-blank value wins, so a search with a query
        // names the query rather than the folder.
        string[] keys = tool switch
        {
            "search_items" => ["query", "folder"],
            "get_item" or "update_item" or "render_item" or "get_snippet" or "update_snippet" or "render_snippet" => ["path"],
            "create_item" or "create_snippet" => ["title"],
            "create_folder" => ["folder"],
            "list_folders" => ["folder"],
            "get_template" => ["template"],
            "focus_project" => ["project"],
            _ => []
        };

        return keys.Select(argument).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;
    }

    /// <summary>The log line itself: a translated phrase and what it was about.</summary>
    public static string Text(McpRequestEntry entry)
    {
        // Entries with no action show the raw tool name.
        if (entry.Action.Length is 0)
        {
            return entry.Tool;
        }

        string key = "mcpAction." + entry.Action;
        string phrase = Loc.T(key);
        // The lookup returns the key itself when no translation exists, which is how a missing
        // phrase is detected.
        if (phrase == key)
        {
            // No scoped phrase for this tool+scope pair — use the tool's own before falling
            // back to the raw name.
            int dot = entry.Action.IndexOf('.');
            key = "mcpAction." + (dot > 0 ? entry.Action[..dot] : entry.Action);
            phrase = Loc.T(key);
            if (phrase == key)
            {
                return entry.Tool;
            }
        }

        return entry.Subject.Length > 0 ? $"{phrase}: {entry.Subject}" : phrase;
    }
}
