/*
 * Converts between note files and Note objects: a file is a "---" line, a YAML header, a closing
 * "---" line and the Markdown body. Parse splits the text with TrySplitHeader, deserializes the
 * header with YamlDotNet into a dictionary, and FromHeader maps the underscore keys to note
 * properties while other keys pass through in Fields. Serialize builds an ordered header with the
 * known keys first, appends Fields, and SerializeRaw writes it with "\n" line endings and a blank
 * line before the body. Text without a header parses as body only.
 */
using System.Globalization;
using System.Text;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.EventEmitters;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Storage;

/// <summary>Converts notes to and from the file format described in the project's file-format documentation.</summary>
public sealed class NoteSerializer
{
    private const string Delimiter = "---";
    /// <summary>
    /// Dates are written to the second with no offset, so fractional seconds are lost on a round
    /// trip.
    /// </summary>
    private const string DateFormat = "yyyy-MM-ddTHH:mm:ss";

    private static readonly IDeserializer Deserializer = new DeserializerBuilder().Build();

    // Sequences are emitted in flow style, so tag lines read as `_tags: [a, b]`.
    private static readonly ISerializer Serializer = new SerializerBuilder()
        .WithEventEmitter(next => new FlowSequenceEmitter(next))
        .Build();

    /// <summary>Parses a complete file; <paramref name="fileNameWithoutExtension"/> becomes the fallback title.</summary>
    public Note Parse(string text, string fileNameWithoutExtension)
    {
        var (header, content) = ParseRaw(text);
        // A file without a header becomes a note titled after its file name, with the whole text
        // as content.
        return FromHeader(header ?? [], content, fileNameWithoutExtension);
    }

    /// <summary>Splits a file into its raw YAML header (<see langword="null"/> when there is none) and its Markdown body.</summary>
    public (Dictionary<string, object?>? Header, string Body) ParseRaw(string text)
    {
        // With no header, the original text is returned unchanged, including any leading BOM,
        // since TrySplitHeader strips the BOM only from its own copy.
        if (!TrySplitHeader(text, out var yaml, out var body))
            return (null, text);

        try
        {
            // An empty header between the delimiters deserializes to null and becomes an empty
            // dictionary. YAML errors are rethrown as NoteFormatException, which
            // NoteRepository.LoadAllAsync records as a per-file load error.
            var header = Deserializer.Deserialize<Dictionary<string, object?>>(yaml) ?? [];
            return (header, body);
        }
        catch (YamlDotNet.Core.YamlException exception)
        {
            throw new NoteFormatException("Invalid note header: " + exception.Message, exception);
        }
    }

    /// <summary>Builds a document from a parsed header: <c>_title</c>/<c>_tags</c>/<c>_created</c>/<c>_updated</c> become the known properties, everything else passes through.</summary>
    public Note FromHeader(IEnumerable<KeyValuePair<string, object?>> header, string content, string fallbackTitle)
    {
        var note = new Note { Title = fallbackTitle, Content = content };

        foreach (var (key, rawValue) in header)
        {
            switch (key)
            {
                case "_title":
                    var title = rawValue?.ToString();
                    // A missing, null or empty "_title" keeps the file name as the title.
                    note.Title = string.IsNullOrEmpty(title) ? fallbackTitle : title;
                    break;
                case "_tags":
                    note.Tags = ReadTags(rawValue);
                    break;
                case "_created":
                    // ReadDate accepts only string values; anything unparseable leaves the date
                    // null.
                    note.Created = ReadDate(rawValue);
                    break;
                case "_updated":
                    note.Updated = ReadDate(rawValue);
                    break;
                case "_createdBy":
                    note.CreatedBy = NoteSignature.Clean(rawValue?.ToString());
                    break;
                case "_updatedBy":
                    note.UpdatedBy = NoteSignature.Clean(rawValue?.ToString());
                    break;
                case "_location":
                    var location = rawValue?.ToString();
                    note.Location = string.IsNullOrEmpty(location) ? null : location;
                    break;
                case "_flagged":
                    // Only text that bool.TryParse reads as true sets the flag; "yes", numbers or
                    // garbage give false.
                    note.Flagged = bool.TryParse(rawValue?.ToString(), out var flagged) && flagged;
                    break;
                default:
                    note.Fields[key] = rawValue;
                    break;
            }
        }

        return note;
    }

    /// <summary>Serializes a document, emitting the known properties ahead of the pass-through fields.</summary>
    public string Serialize(Note note)
    {
        // "_title" and "_tags" are always written, with an empty tag list as "[]".
        var header = new OrderedDictionary<string, object?>
        {
            ["_title"] = note.Title,
            ["_tags"] = note.Tags,
        };

        if (note.Created is { } created)
            header["_created"] = created.ToString(DateFormat, CultureInfo.InvariantCulture);
        if (note.Updated is { } updated)
            header["_updated"] = updated.ToString(DateFormat, CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(note.CreatedBy))
            header["_createdBy"] = note.CreatedBy;
        if (!string.IsNullOrEmpty(note.UpdatedBy))
            header["_updatedBy"] = note.UpdatedBy;
        if (!string.IsNullOrEmpty(note.Location))
            header["_location"] = note.Location;
        if (note.Flagged)
            header["_flagged"] = true;

        // Fields come after the known keys. A Fields key equal to a known one, such as "_title",
        // replaces that value at its earlier position.
        foreach (var (key, value) in note.Fields)
            header[key] = value;

        return SerializeRaw(header, note.Content);
    }

    /// <summary>Wraps <paramref name="header"/> and <paramref name="body"/> in the file format, with <c>\n</c> line endings.</summary>
    public string SerializeRaw(IEnumerable<KeyValuePair<string, object?>> header, string body)
    {
        // Copying into an ordered dictionary makes the emitted key order follow the caller's
        // enumeration order.
        var ordered = new OrderedDictionary<string, object?>();
        foreach (var (key, value) in header)
            ordered[key] = value;

        // Normalizing line endings makes the output identical on every platform.
        var yaml = Serializer.Serialize(ordered).ReplaceLineEndings("\n");

        var text = new StringBuilder();
        text.Append(Delimiter).Append('\n');
        text.Append(yaml);
        if (!yaml.EndsWith('\n'))
            text.Append('\n');
        // The blank line after the closing delimiter is removed again on parse: for "---\nx:
        // 1\n---\n\nbody", the body becomes "body".
        text.Append(Delimiter).Append("\n\n");
        text.Append(body);
        return text.ToString();
    }

    private static bool TrySplitHeader(string text, out string yaml, out string body)
    {
        yaml = body = string.Empty;

        // A BOM left by a decoder would otherwise stop the first line from matching the delimiter.
        if (text.Length > 0 && text[0] == '\uFEFF')
            text = text[1..];

        var position = 0;
        // The very first line must be the delimiter; trailing whitespace after it is allowed.
        if (!TryReadLine(text, ref position, out var first) || first.TrimEnd() != Delimiter)
            return false;

        var yamlStart = position;
        while (true)
        {
            // The line start is remembered so the YAML slice ends before the closing delimiter
            // line.
            var lineStart = position;
            if (!TryReadLine(text, ref position, out var line))
                break;
            if (line.TrimEnd() != Delimiter)
                continue;

            yaml = text[yamlStart..lineStart];
            body = text[position..];
            // Drops the single blank line that SerializeRaw writes after the closing delimiter.
            body = body.StartsWith("\r\n") ? body[2..] : body.StartsWith('\n') ? body[1..] : body;
            return true;
        }

        // An opening delimiter with no closing one counts as no header at all.
        return false;
    }

    /// <summary>Reads one line (terminator excluded); <paramref name="position"/> ends up at the start of the next line.</summary>
    private static bool TryReadLine(string text, ref int position, out string line)
    {
        line = string.Empty;
        if (position >= text.Length)
            return false;

        // Handles "\n" and "\r\n"; a lone '\r' is not a line break.
        var newline = text.IndexOf('\n', position);
        var lineEnd = newline < 0 ? text.Length : newline + 1;
        var contentEnd = newline < 0 ? text.Length : newline;
        if (contentEnd > position && text[contentEnd - 1] == '\r')
            contentEnd--;

        line = text[position..contentEnd];
        position = lineEnd;
        return true;
    }

    /// <summary>
    /// Null or empty gives no tags, one string gives one tag, a sequence keeps its non-null items
    /// as text, and any other scalar becomes a single tag.
    /// </summary>
    private static List<string> ReadTags(object? value) => value switch
    {
        null => [],
        string single => single.Length == 0 ? [] : [single],
        IEnumerable<object> items => items.Where(i => i is not null).Select(i => i.ToString()!).ToList(),
        _ => [value.ToString()!],
    };

    private static DateTime? ReadDate(object? value) =>
        value is string text && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;

    /// <summary>
    /// Emits every sequence in flow style.
    /// </summary>
    private sealed class FlowSequenceEmitter(IEventEmitter next) : ChainedEventEmitter(next)
    {
        /// <summary>
        /// Anchor, tag and implicitness are copied and only the style changes, so every sequence is
        /// written inline, including ones inside Fields.
        /// </summary>
        public override void Emit(SequenceStartEventInfo eventInfo, IEmitter emitter) =>
            base.Emit(
                new SequenceStartEventInfo(eventInfo.Source)
                {
                    Anchor = eventInfo.Anchor,
                    Tag = eventInfo.Tag,
                    IsImplicit = eventInfo.IsImplicit,
                    Style = SequenceStyle.Flow,
                },
                emitter);
    }
}
