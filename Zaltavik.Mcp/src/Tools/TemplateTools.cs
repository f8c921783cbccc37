using System.ComponentModel;
using ModelContextProtocol.Server;
using Zaltavik.Core.Models;

namespace Zaltavik.Mcp.Tools;

/// <summary>
/// The templates new items are made from: the list of them (list_templates), and how get_template
/// describes one's fields and built-in placeholders.
/// </summary>
[McpServerToolType]
public sealed class TemplateTools
{
    /// <summary>The placeholders the server fills in itself when an item is made from a template.</summary>
    private static readonly string[] Builtins = ["title", "now", "date", "folder", "content", "progress"];

    private readonly McpContext _context;

    public TemplateTools(McpContext context) => _context = context;

    [McpServerTool(Name = "list_templates", ReadOnly = true), Description(
        "Lists the templates items can be made from: name, file and structured (true when it is more than just {{content}}). " +
        "Give the name or file as template to get_template (to read one) and create_item.")]
    public async Task<string> ListTemplates(CancellationToken cancellationToken = default)
    {
        // The templates folder belongs to the workspace, so snippets and projects share one list.
        var services = await _context.RequireServicesAsync(cancellationToken);
        var loaded = await services.Templates.ListAsync(cancellationToken);
        return ToolOutput.Json(new
        {
            templates = loaded.Templates.Select(t => new { name = t.Name, file = t.FileName, structured = t.IsStructured() })
        });
    }

    /// <summary>
    /// Each field of the template (its '_' bookkeeping fields left out): name, type, the options of a
    /// choice, and the value a new item starts with. Secret fields give no value.
    /// </summary>
    public static IReadOnlyList<object> DescribeFields(NoteTemplate template) =>
        template.Fields.Where(f => !f.Key.StartsWith('_')).Select(f =>
        {
            var definition = FieldDefinitions.Get(template.Fields, f.Key);
            // A field's own block ({{due:date}}) says its type in the value, which is then no
            // starting value.
            var ownBlock = false;
            if (definition.Type == FieldType.Text && FieldDefinitions.TryParseTemplateValue(f.Value, out var own))
            {
                definition = own;
                ownBlock = true;
            }
            return (object)new
            {
                name = f.Key,
                type = TaskProgress.IsProgressField(f.Key) ? "progress" : definition.Type.ToString().ToLowerInvariant(),
                options = definition.Type == FieldType.Choice ? definition.Options : null,
                value = ownBlock || definition.Type == FieldType.Secret ? null : f.Value,
            };
        }).ToList();

    /// <summary>The built-in placeholders ({{title}}, {{now}}...) the template's text or fields use.</summary>
    public static IReadOnlyList<string> PlaceholdersUsed(NoteTemplate template)
    {
        var used = TextPlaceholders.Extract(template.Content + "\n" + string.Join("\n", template.Fields.Values.Select(v => v?.ToString())));
        return Builtins.Where(used.Contains).ToList();
    }
}
