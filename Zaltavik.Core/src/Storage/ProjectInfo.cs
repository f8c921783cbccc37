using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

// Zaltavik.Core.Storage.ProjectInfo: the file .project.json at the root of each project: informative data and opt-outs.
//
//  - name / description / version / kinds: shared by all (everyone should write it).
//  - recycleBin / history: OPT-OUTS per project. Absent => ON (declare nothing => enabled).

namespace Zaltavik.Core.Storage;

/// <summary>
/// Positional defaults apply when a key is absent, so a file holding only "name" reads as version
/// 1, no kinds, and both switches unset (null), which means enabled.
/// </summary>
public sealed record ProjectInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string Description = "",
    [property: JsonPropertyName("version")] int Version = 1,
    [property: JsonPropertyName("kinds")] Dictionary<string, ProjectKindSetting>? Kinds = null,
    [property: JsonPropertyName("recycleBin")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        bool? RecycleBin = null,
    [property: JsonPropertyName("history")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        bool? History = null)
{
    // Any unknown key is preserved (clients write properties
    // there that Core doesn't know -> on save they're not lost).
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    /// <summary>
    /// Only an explicit false turns the bin off; null and true both give true, and null is never
    /// written back to the file.
    /// </summary>
    [JsonIgnore] public bool RecycleBinEnabled => RecycleBin ?? true;
    [JsonIgnore] public bool HistoryEnabled => History ?? true;
}

/// <summary>Project configuration for a deliverable kind.</summary>
public sealed record ProjectKindSetting(
    [property: JsonPropertyName("enabled")] bool Enabled = false,
    [property: JsonPropertyName("folder")] string? Folder = null,
    [property: JsonPropertyName("label")] string? Label = null,
    [property: JsonPropertyName("order")] int? Order = null);

/// <summary>Reading/writing the file .project.json of a project folder.</summary>
public static class ProjectInfoFile
{
    public const string FileName = ".project.json";

    /// <summary>
    /// The default options are kept for reading, so property names must match the JsonPropertyName
    /// values exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);

    /// <summary>Read it; null if it doesn't exist or is damaged (not a problem: absent = ON).</summary>
    public static async Task<ProjectInfo?> ReadAsync(string projectFolder, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(projectFolder, FileName);
        if (!File.Exists(path)) return null;
        try
        {
            // Decoding as UTF-8 still tolerates a leading byte order mark on read; the no-BOM
            // encoding matters for what gets written.
            var json = await File.ReadAllTextAsync(path, Utf8NoBom, cancellationToken);
            // A file holding the JSON literal null deserializes to null and so reads the same as a
            // missing file.
            var info = JsonSerializer.Deserialize<ProjectInfo>(json);
            // Name and Description are never null. A null value (corrupt file,
            // but parseable) degrades the same as "absent": empty text.
            return info is null ? null : info with { Name = info.Name ?? "", Description = info.Description ?? "" };
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Any parse or access failure reads as "no file", which makes every switch default to
            // enabled.
            return null;
        }
    }

    public static async Task WriteAsync(string projectFolder, ProjectInfo info, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(projectFolder, FileName);
        // Writing to a sibling temp file first means a crash mid-write leaves the previous file
        // whole.
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(info, JsonOptions), Utf8NoBom, cancellationToken);
        try
        {
            // The existing file is hidden; clearing its attributes first lets the overwrite
            // succeed where a hidden or read-only target would refuse it.
            if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // The move replaces the target in one step, and it carries the temp file's attributes, so
        // the hidden flag has to be set again.
        File.Move(temp, path, overwrite: true);
        // Hidden again after the move.
        try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
