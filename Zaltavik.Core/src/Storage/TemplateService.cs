using System.Collections;
using System.Globalization;
using System.Text;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Storage;

/// <summary>
/// The note templates: Markdown files in the templates folder, addressed by file name. A template
/// is a note file whose header carries its display name under <see cref="NameKey"/> besides the
/// header keys and card fields its notes get. <c>{{title}}</c>, <c>{{now}}</c>, <c>{{date}}</c>,
/// <c>{{folder}}</c>, <c>{{content}}</c> and <c>{{progress}}</c> are filled in when a note is made
/// from it; any other <c>{{name}}</c> stays as written.
/// </summary>
public sealed class TemplateService : ITemplateService
{
    /// <summary>The header key holding a template's display name.</summary>
    public const string NameKey = "_name";

    private const string NowFormat = "yyyy-MM-ddTHH:mm:ss";

    private static readonly UTF8Encoding Utf8NoBom = new(false);

    private readonly RootFolderPaths _paths;
    private readonly FolderTemplateAssignments _assignments;
    private readonly NoteSerializer _serializer;

    public TemplateService(RootFolderPaths paths, FolderTemplateAssignments assignments, NoteSerializer serializer)
    {
        _paths = paths;
        _assignments = assignments;
        _serializer = serializer;
    }

    /// <inheritdoc />
    public TemplateFieldSet? ReadFields(string text)
    {
        Dictionary<string, object?> header;
        try
        {
            header = _serializer.ParseRaw(text).Header ?? [];
        }
        catch (NoteFormatException)
        {
            return null;
        }

        var fields = header.Where(pair => IsField(pair.Key))
            .Select(pair => new TemplateField(pair.Key, pair.Value, FieldDefinitions.Get(header, pair.Key)))
            .ToList();
        return new TemplateFieldSet(fields, DefaultFieldOf(header));
    }

    /// <inheritdoc />
    public string WriteFields(string text, IReadOnlyList<TemplateField> fields, string? defaultField)
    {
        var (header, body) = _serializer.ParseRaw(text);

        // The template's own keys keep their order; the fields, their kinds and the default
        // follow them.
        var written = new OrderedDictionary<string, object?>();
        foreach (var (key, value) in header ?? [])
        {
            if (!IsField(key) && key is not FieldDefinitions.FieldName and not NoteDefaultField.FieldName)
                written[key] = value;
        }

        foreach (var field in fields)
            written[field.Name] = field.Value;
        if (FieldDefinitions.Build(fields.Select(f => KeyValuePair.Create(f.Name, f.Definition))) is { } kinds)
            written[FieldDefinitions.FieldName] = kinds;
        if (defaultField is not null && fields.Any(f => f.Name == defaultField))
            written[NoteDefaultField.FieldName] = defaultField;

        return _serializer.SerializeRaw(written, body);
    }

    /// <summary>Every template in the folder, by name; a file that does not parse becomes a load error.</summary>
    public async Task<TemplateLoadResult> ListAsync(CancellationToken cancellationToken = default)
    {
        var templates = new List<NoteTemplate>();
        var errors = new List<NoteLoadError>();
        if (!Directory.Exists(_paths.Templates))
            return new TemplateLoadResult(templates, errors);

        foreach (var file in Directory.EnumerateFiles(_paths.Templates, "*" + NoteFileName.Extension))
        {
            var fileName = Path.GetFileName(file);
            if (HiddenPaths.IsHiddenName(fileName))
                continue;

            try
            {
                templates.Add(Parse(fileName, await File.ReadAllTextAsync(file, Utf8NoBom, cancellationToken)));
            }
            catch (Exception exception) when (exception is NoteFormatException or IOException or UnauthorizedAccessException)
            {
                errors.Add(new NoteLoadError(fileName, exception.Message));
            }
        }

        return new TemplateLoadResult(
            templates.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList(), errors);
    }

    /// <summary>
    /// The template assigned to the folder or its nearest assigned ancestor; without one (or when
    /// its file is gone) the default template, and the built-in default text when even that file
    /// is missing.
    /// </summary>
    public async Task<NoteTemplate> GetForFolderAsync(
        string area,
        string folderPath,
        CancellationToken cancellationToken = default)
    {
        if (await _assignments.GetAsync(area, folderPath, cancellationToken) is { } assigned
            && await LoadAsync(assigned, cancellationToken) is { } template)
        {
            return template;
        }

        return await LoadAsync(RootFolderService.DefaultTemplateFileName, cancellationToken)
            ?? Parse(RootFolderService.DefaultTemplateFileName, RootFolderService.DefaultTemplateText);
    }

    /// <summary>
    /// Fills the placeholders in the template's header and body (one pass, so the content is never
    /// scanned again). The note gets no id of the template's, only the template's default field if
    /// it exists, and outside the vault no secret field kinds.
    /// </summary>
    public Note CreateNote(
        NoteTemplate template,
        string title,
        string folderPath,
        string? initialContent = null,
        bool toVault = false)
    {
        var folder = AreaPathResolver.Normalize(folderPath);
        var now = DateTime.Now;
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = title,
            ["now"] = now.ToString(NowFormat, CultureInfo.InvariantCulture),
            ["date"] = now.ToString(FieldDefinitions.DateFormat, CultureInfo.InvariantCulture),
            ["folder"] = folder,
            ["content"] = initialContent ?? string.Empty,
        };
        // The progress of the body as it reads with the content in place.
        values["progress"] = TaskProgress.Count(TextPlaceholders.Apply(template.Content, values)).Percent
            .ToString(CultureInfo.InvariantCulture);

        var header = template.Fields.Select(pair => KeyValuePair.Create(pair.Key, Fill(pair.Value, values)));
        var note = _serializer.FromHeader(header, TextPlaceholders.Apply(template.Content, values), title);
        note.FolderPath = folder;
        note.Fields.Remove(NoteId.FieldName);
        NoteDefaultField.Set(note, template.DefaultField);
        if (toVault)
            note.IsVault = true;
        else
            NoteSecrets.RemoveSecretTypes(note);
        TaskProgress.WriteTo(note.Fields!, note.Content);
        return note;
    }

    public Task<string> ReadTextAsync(
        string fileName,
        CancellationToken cancellationToken = default)
        => File.ReadAllTextAsync(PathOf(fileName), Utf8NoBom, cancellationToken);

    public async Task SaveTextAsync(
        string fileName,
        string text,
        CancellationToken cancellationToken = default)
    {
        var path = PathOf(fileName);
        Directory.CreateDirectory(_paths.Templates);
        // A temporary file moved over the target, so a reader never sees half a template.
        var tempPath = path + ".tmp";
        await File.WriteAllTextAsync(tempPath, text, Utf8NoBom, cancellationToken);
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>The header's error message, or null when the text reads as a template.</summary>
    public string? Validate(string text)
    {
        try
        {
            _serializer.ParseRaw(text);
            return null;
        }
        catch (NoteFormatException exception)
        {
            return exception.Message;
        }
    }

    /// <summary>A copy of the built-in default template under the given name, in a free file name made from it.</summary>
    public async Task<string> CreateTemplateAsync(
        string name,
        CancellationToken cancellationToken = default)
    {
        var displayName = RequireName(name);
        Directory.CreateDirectory(_paths.Templates);
        var number = 1;
        while (File.Exists(Path.Combine(_paths.Templates, NoteFileName.Create(displayName, number))))
            number++;

        var fileName = NoteFileName.Create(displayName, number);
        var (header, body) = _serializer.ParseRaw(RootFolderService.DefaultTemplateText);
        header![NameKey] = displayName;
        await SaveTextAsync(fileName, _serializer.SerializeRaw(header, body), cancellationToken);
        return fileName;
    }

    /// <summary>
    /// Changes the display name only: the file name stays, so folder assignments and the
    /// default and kind templates keep finding it.
    /// </summary>
    public async Task RenameTemplateAsync(
        string fileName,
        string newName,
        CancellationToken cancellationToken = default)
    {
        var displayName = RequireName(newName);
        var (header, body) = _serializer.ParseRaw(await ReadTextAsync(fileName, cancellationToken));
        header ??= [];
        header[NameKey] = displayName;
        await SaveTextAsync(fileName, _serializer.SerializeRaw(header, body), cancellationToken);
    }

    /// <summary>Deletes the file and every folder assignment pointing at it.</summary>
    public async Task DeleteTemplateAsync(
        string fileName,
        CancellationToken cancellationToken = default)
    {
        File.Delete(PathOf(fileName));
        await _assignments.RemoveTemplateAsync(fileName, cancellationToken);
    }

    /// <summary>Null when the file does not exist.</summary>
    private async Task<NoteTemplate?> LoadAsync(string fileName, CancellationToken cancellationToken)
    {
        var path = PathOf(fileName);
        return File.Exists(path)
            ? Parse(fileName, await File.ReadAllTextAsync(path, Utf8NoBom, cancellationToken))
            : null;
    }

    private NoteTemplate Parse(string fileName, string text)
    {
        var (header, body) = _serializer.ParseRaw(text);
        header ??= [];
        var template = new NoteTemplate
        {
            FileName = fileName,
            // A template without a name shows its file name.
            Name = header.GetValueOrDefault(NameKey)?.ToString() is { Length: > 0 } name
                ? name
                : Path.GetFileNameWithoutExtension(fileName),
            Content = body,
            DefaultField = DefaultFieldOf(header),
        };
        foreach (var (key, value) in header)
        {
            if (key != NameKey)
                template.Fields[key] = value;
        }

        return template;
    }

    /// <summary>Header keys starting with an underscore are the template's own; the rest are card fields.</summary>
    private static bool IsField(string key) => !key.StartsWith('_');

    /// <summary>The stored default, in the casing of the field it names; null when it names none.</summary>
    private static string? DefaultFieldOf(Dictionary<string, object?> header) =>
        header.GetValueOrDefault(NoteDefaultField.FieldName)?.ToString() is { Length: > 0 } name
            ? header.Keys.FirstOrDefault(key => IsField(key) && key.Equals(name, StringComparison.OrdinalIgnoreCase))
            : null;

    private static object? Fill(object? value, IReadOnlyDictionary<string, string> values) => value switch
    {
        string text => TextPlaceholders.Apply(text, values),
        IList items => items.Cast<object?>().Select(item => Fill(item, values)).ToList(),
        _ => value,
    };

    /// <summary>Only a plain file name inside the templates folder is accepted.</summary>
    private string PathOf(string fileName)
    {
        if (fileName.Length == 0 || Path.GetFileName(fileName) != fileName)
            throw new ArgumentException("A template is named by its file name.", nameof(fileName));
        return Path.Combine(_paths.Templates, fileName);
    }

    private static string RequireName(string name)
    {
        var trimmed = name.Trim();
        return trimmed.Length > 0 ? trimmed : throw new ArgumentException("A template needs a name.", nameof(name));
    }
}
