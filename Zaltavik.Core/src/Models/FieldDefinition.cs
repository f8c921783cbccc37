using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Zaltavik.Core.Search;

namespace Zaltavik.Core.Models;

/// <summary>
/// A card field's shape. Immutable: chosen when the field is added and re-chosen by
/// offering a new one, never nudged in place.
/// </summary>
/// <param name="Type">What is stored.</param>
/// <param name="Options">
/// The distinct, non-empty options, non-empty exactly when <paramref name="Type"/> is
/// <see cref="FieldType.Choice"/>.
/// </param>
public sealed record FieldDefinition(FieldType Type, IReadOnlyList<string> Options)
{
    public static FieldDefinition Text { get; } = new(FieldType.Text, Array.Empty<string>());
    public static FieldDefinition Date { get; } = new(FieldType.Date, Array.Empty<string>());
    public static FieldDefinition Number { get; } = new(FieldType.Number, Array.Empty<string>());
    public static FieldDefinition Secret { get; } = new(FieldType.Secret, Array.Empty<string>());

    public static FieldDefinition Choice(IReadOnlyList<string> options) =>
        new(FieldType.Choice, options);
}

/// <summary>
/// How a card can offer a field that is not plain text, and how a field's shape is written down.
///
/// Two ways to say what kind a field is. A CARD says it in its own block: <c>{{region:choice[eu, us]}}</c>,
/// <c>{{day:date}}</c>, <c>{{seats:number}}</c>, <c>{{code:secret}}</c>; anything else is plain
/// text. A TEMPLATE says it in a header of its own: the field line stays exactly what it always
/// was, and the kind is recorded under <see cref="FieldName"/> instead.
///
/// Images are not a field type and never were: counting or searching them means knowing what is in them.
/// </summary>
public static class FieldDefinitions
{
    /// <summary>The header that records kinds that are not plain text.</summary>
    public const string FieldName = "_fields";

    /// <summary>How a date field's value is stored.</summary>
    public const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Reads a card's own block — <c>{{name:date}}</c>, <c>{{name:number}}</c>,
    /// <c>{{name:secret}}</c> or <c>{{name:choice[a, b]}}</c> — as a field definition.
    /// Anything else, and a choice without options, is plain text.
    /// </summary>
    public static bool TryParseTemplateValue(object? value, out FieldDefinition definition)
    {
        // Set before any early return so a caller that ignores the result still gets plain text
        // rather than a default record.
        definition = FieldDefinition.Text;

        if (value is not string text) return false;
        var match = TemplateSpec.Match(text);
        if (!match.Success) return false;

        if (match.Groups["type"].Success)
        {
            // The regex only lets date, number or secret into this group, so the fallback arm can
            // only be number; lower-casing matters because the pattern ignores case.
            definition = match.Groups["type"].Value.ToLowerInvariant() switch
            {
                "date" => FieldDefinition.Date,
                "secret" => FieldDefinition.Secret,
                _ => FieldDefinition.Number
            };
            return true;
        }

        // Reached only through the choice branch; a list that splits to nothing, such as "choice[
        // , ]", stays plain text and reports false.
        var options = SplitOptions(match.Groups["list"].Value);
        if (options.Count == 0) return false;

        definition = FieldDefinition.Choice(options);
        return true;
    }

    /// <summary>
    /// A template's list form: the whole text is one bracketed list, <c>[banana, apple]</c>.
    /// Text without brackets around it is not a list, and a list without options is text.
    /// </summary>
    public static bool TryParseListText(string? text, out FieldDefinition definition)
    {
        definition = FieldDefinition.Text;
        if (text is null) return false;

        // The pattern is greedy from the first bracket to the last, so "[a, [b]]" yields the list
        // "a, [b]" and the option "[b]".
        var match = FormSpec.Match(text);
        if (!match.Success) return false;

        var options = SplitOptions(match.Groups["list"].Value);
        if (options.Count == 0) return false;

        definition = FieldDefinition.Choice(options);
        return true;
    }

    /// <summary>One place the options are split, so editing a list never disagrees with reading it.</summary>
    public static List<string> SplitOptions(string list) =>
        list.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>What a card says about one field, defaulting to plain text for anything it does not say.</summary>
    public static FieldDefinition Get(
        IReadOnlyDictionary<string, object?> fields, string fieldName)
    {
        // A missing header, or a header with no map for this field, both fall back to plain text
        // rather than failing.
        if (!fields.TryGetValue(FieldName, out var header)
            || Find(header, fieldName) is not IDictionary shape)
        {
            return FieldDefinition.Text;
        }

        // A choice whose stored options are absent or all empty reads back as plain text, matching
        // what the parsers refuse.
        return Find(shape, "type")?.ToString()?.ToLowerInvariant() switch
        {
            "choice" => ToStrings(Find(shape, "options")) is { Count: > 0 } options
                ? FieldDefinition.Choice(options)
                : FieldDefinition.Text,
            "date" => FieldDefinition.Date,
            "number" => FieldDefinition.Number,
            "secret" => FieldDefinition.Secret,
            _ => FieldDefinition.Text
        };
    }

    /// <summary>What a set of definitions looks like on the way to disk. Plain text is left out.</summary>
    public static object? Build(IEnumerable<KeyValuePair<string, FieldDefinition>> definitions)
    {
        var fields = new Dictionary<object, object?>();
        foreach (var (name, definition) in definitions)
        {
            switch (definition.Type)
            {
                case FieldType.Choice:
                    fields[name] = new Dictionary<object, object?>
                    {
                        ["type"] = "choice",
                        ["options"] = definition.Options.ToList()
                    };
                    break;
                case FieldType.Date:
                    fields[name] = new Dictionary<object, object?> { ["type"] = "date" };
                    break;
                case FieldType.Number:
                    fields[name] = new Dictionary<object, object?> { ["type"] = "number" };
                    break;
                case FieldType.Secret:
                    fields[name] = new Dictionary<object, object?> { ["type"] = "secret" };
                    break;
            }
        }

        // Null rather than an empty map when every field is plain text, so no empty header has to
        // be written.
        return fields.Count == 0 ? null : fields;
    }

    /// <summary>Whole when it can be, otherwise a decimal; nothing else counts as a number.</summary>
    public static bool TryParseNumber(string text, out object number)
    {
        // A comma is read as a decimal point, so "3,5" parses as 3.5; thousands separators are
        // therefore not supported, and "1,000" becomes the decimal 1.000.
        var trimmed = text.Trim().Replace(',', '.');
        // Whole numbers are tried first so "42" stays a long; only text that fails that, or
        // overflows a long, falls through to decimal.
        if (long.TryParse(trimmed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                out var whole))
        {
            number = whole;
            return true;
        }

        // Only a sign and a decimal point are allowed: no exponent, no thousands grouping, no
        // surrounding currency.
        if (decimal.TryParse(trimmed,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var part))
        {
            number = part;
            return true;
        }

        // The out value is 0L on failure; callers must check the result rather than the number.
        number = 0L;
        return false;
    }

    private static object? Find(object? map, string key)
    {
        if (map is not IDictionary dictionary) return null;

        foreach (DictionaryEntry entry in dictionary)
        {
            // Keys are compared case-insensitively by their string form, so "Type" and "type" both
            // match and the first one in the map wins.
            if (string.Equals(entry.Key?.ToString(), key, StringComparison.OrdinalIgnoreCase))
            {
                return entry.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// A lone string is deliberately not treated as a list of characters; null or empty items are
    /// dropped.
    /// </summary>
    private static List<string> ToStrings(object? value) =>
        value is IEnumerable items and not string
            ? items.Cast<object?>().Select(i => i?.ToString() ?? string.Empty)
                .Where(s => s.Length > 0).ToList()
            : new List<string>();

    /// <summary>
    /// A card's own block: <c>{{name:kind}}</c>, where the kind is date, number, secret or
    /// <c>choice[...]</c>. Anything else in braces is text with braces in it.
    /// </summary>
    private static readonly Regex TemplateSpec = new(
        @"^\s*\{\{\s*[\p{L}\p{N}_-]+\s*:\s*(?:(?<type>date|number|secret)|choice\s*\[(?<list>.*)\])\s*\}\}\s*$",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

    /// <summary>
    /// The whole text one bracketed list: everything between the first bracket and the
    /// last is the list.
    /// </summary>
    private static readonly Regex FormSpec = new(
        @"^\s*\[(?<list>.*)\]\s*$",
        RegexOptions.Compiled | RegexOptions.Singleline);
}
