using System.Text.Json;
using Zaltavik.Core.Models;
using Zaltavik.Core.Settings;

namespace Zaltavik.Mcp.Tools;

// Validates and converts field changes from tool calls. Only plain text fields, dates, numbers and
// options are writable: the field's declared type decides whether the value is text, a date or a
// number, so a value handed over by the model (which only ever sees strings) is checked before it
// is written - and secret fields are refused outright. Progress fields are never written here:
// progress is derived from the checkboxes in the text.
public static class NoteFieldInput
{
    private const int MaxNameChars = 100;
    private const int MaxValueChars = 500;

    // Returns the accepted changes (null value = clear the field), or throws for the first rejected one.
    public static List<KeyValuePair<string, object?>> Validate(
        Note note, IReadOnlyDictionary<string, string> requested)
    {
        var changes = new List<KeyValuePair<string, object?>>();
        // A null request is treated as empty and yields no changes.
        foreach (var (name, raw) in requested ?? new Dictionary<string, string>())
        {
            var trimmed = name?.Trim() ?? string.Empty;
            if (trimmed.Length == 0 || trimmed.Length > MaxNameChars || trimmed.Any(char.IsControl))
                throw new ModelContextProtocol.McpException("A field name must be one short line.");

            // The name is matched against the note's existing fields ignoring case, and the stored
            // spelling is written, so "Owner" and "owner" never become two fields.
            var existing = note.Fields.Keys.FirstOrDefault(k =>
                k.Equals(trimmed, StringComparison.CurrentCultureIgnoreCase));
            // Fields starting with '_' are treated as absent and never listed, so the model cannot
            // learn of them or write them.
            if (existing is null || existing.StartsWith('_'))
            {
                // The listed names leave out '_' fields and progress fields, since neither can be
                // set.
                var defined = note.Fields.Keys.Where(k => !k.StartsWith('_') && !TaskProgress.IsProgressField(k)).ToList();
                throw new ModelContextProtocol.McpException(
                    $"The item has no field '{trimmed}'; fields come from its template and cannot be added. " +
                    (defined.Count > 0 ? $"Fields it has: {string.Join(", ", defined)}." : "It has no fields."));
            }

            if (TaskProgress.IsProgressField(existing))
                throw new ModelContextProtocol.McpException(
                    "The progress field is calculated from the checkboxes (- [ ] / - [x]) in the text and cannot be set.");

            var value = raw?.Trim() ?? string.Empty;
            if (value.Length > MaxValueChars || value.Any(char.IsControl))
                throw new ModelContextProtocol.McpException($"The value of field '{existing}' must be one line of at most {MaxValueChars} characters.");

            // The declared type decides.
            var definition = FieldDefinitions.Get(note.Fields, existing);
            switch (definition.Type)
            {
                case FieldType.Secret:
                    throw new ModelContextProtocol.McpException($"Field '{existing}' holds secrets and is never available.");
                case FieldType.Choice:
                    // The stored option spelling is written, not the model's, so "DONE" becomes
                    // "Done" if that is the declared option.
                    var option = definition.Options.FirstOrDefault(o =>
                        o.Equals(value, StringComparison.CurrentCultureIgnoreCase))
                        ?? throw new ModelContextProtocol.McpException(
                            $"Field '{existing}' accepts only: {string.Join(", ", definition.Options)}.");
                    changes.Add(new(existing, option));
                    break;
                case FieldType.Date:
                    // An empty value passes and clears the date; otherwise only an exact invariant
                    // yyyy-MM-dd is taken, so "2024-1-5" is refused.
                    if (value.Length > 0 && !DateTime.TryParseExact(value, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out _))
                        throw new ModelContextProtocol.McpException(
                            $"Field '{existing}' is a date and must look like yyyy-MM-dd.");
                    changes.Add(new(existing, value));
                    break;
                case FieldType.Number:
                    // An empty number is stored as an empty string, not null, so the field stays
                    // in the note with no value.
                    if (value.Length == 0) changes.Add(new(existing, string.Empty));
                    else if (FieldDefinitions.TryParseNumber(value, out var number)) changes.Add(new(existing, number));
                    else throw new ModelContextProtocol.McpException($"Field '{existing}' is a number.");
                    break;
                default:
                    changes.Add(new(existing, value));
                    break;
            }
        }
        return changes;
    }

    /// <summary>
    /// Expects changes already returned by Validate; it writes them as given without checking
    /// again.
    /// </summary>
    public static void Apply(Note note, IEnumerable<KeyValuePair<string, object?>> values)
    {
        foreach (var (name, value) in values)
            note.Fields[name] = value;
    }
}
