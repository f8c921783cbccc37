/*
 * Remembers recent hand-off purposes per project and recent places, and persists them as JSON
 * under the workspace root. `Use` points the instance at a root folder and drops the cache. The
 * first read after that loads the file once into `_data`, and later reads and `Record` calls work
 * on that same cached object. `Record` updates the lists in memory and writes the whole object
 * back only when some list actually changed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Settings;

/// <summary>
/// The value list behind a hand-off field's combo — the last values created there, most
/// recent first. One list of purposes per project, plus one of places shared across all
/// of them.
/// </summary>
public sealed class HandOffSuggestions
{
    public const int MaxPerList = 50;
    public const string FileName = "out-suggestions.json";

    /// <summary>
    /// Null when no usable root is set; then nothing is read or written, and suggestions live only
    /// in memory.
    /// </summary>
    private string? _rootFolder;
    private Data? _data;

    public void Use(string? rootFolder)
    {
        _rootFolder = string.IsNullOrWhiteSpace(rootFolder) ? null : rootFolder;
        // Clearing the cache forces the next `Load` to read the new root's file.
        _data = null;
    }

    private string? FilePath => _rootFolder is { } root ? Path.Combine(root, ".zaltavik", FileName) : null;

    /// <summary>
    /// Project lookup ignores case, and a copy is returned so callers can't alter the cached list;
    /// an unknown project yields an empty list.
    /// </summary>
    public IReadOnlyList<string> Purposes(string project) =>
        Load().Purposes.FirstOrDefault(p => p.Key.Equals(project, StringComparison.OrdinalIgnoreCase)).Value?.ToList() ?? [];

    public IReadOnlyList<string> Places() => Load().Places.ToList();

    /// <summary>
    /// Remembers the hand-off's For and To as created — moving each to the front, trimming
    /// the list at <see cref="MaxPerList"/>.
    /// </summary>
    public void Record(string project, HandOff handOff)
    {
        Data data = Load();
        bool changed = false;

        // A purpose is only kept under a non-empty project name.
        if (!string.IsNullOrWhiteSpace(handOff.For) && project.Length is > 0)
        {
            // Reuses the stored key's casing, so "Alpha" and "alpha" share one list whatever
            // comparer the loaded dictionary has.
            string key = data.Purposes.Keys
                .FirstOrDefault(k => k.Equals(project, StringComparison.OrdinalIgnoreCase))
                ?? project;
            if (!data.Purposes.TryGetValue(key, out List<string>? purposes))
            {
                data.Purposes[key] = purposes = [];
            }

            changed |= MoveToFront(purposes, handOff.For);
        }

        if (!string.IsNullOrWhiteSpace(handOff.To))
        {
            changed |= MoveToFront(data.Places, handOff.To);
        }

        if (changed)
        {
            Save(data);
        }
    }

    private static bool MoveToFront(List<string> list, string text)
    {
        // Text is flattened to one line and trimmed before comparing, so "x\ny " is stored as "x
        // y".
        string value = text.ReplaceLineEndings(" ").Trim();
        // An exact match already at the front counts as no change, so no save follows.
        if (list.Count > 0 && list[0] == value)
        {
            return false;
        }

        // Drops any differently-cased duplicate before inserting. Example: ["b","a"] with "A"
        // becomes ["A","b"], then the list is cut back to 50 entries.
        list.RemoveAll(x => x.Equals(value, StringComparison.CurrentCultureIgnoreCase));
        list.Insert(0, value);
        if (list.Count > MaxPerList)
        {
            list.RemoveRange(MaxPerList, list.Count - MaxPerList);
        }

        return true;
    }

    private Data Load()
    {
        if (_data is not null)
        {
            return _data;
        }

        string? path = FilePath;
        if (path is not null && File.Exists(path))
        {
            try
            {
                // A file with a JSON null, or one that fails to read or parse, leaves `_data`
                // null, so an empty `Data` is used instead.
                _data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            { }
        }

        return _data ?? (_data = new Data());
    }

    private void Save(Data data)
    {
        string? path = FilePath;
        // Writes are skipped when the root folder itself is gone; the in-memory lists still hold
        // the update.
        if (path is null || !Directory.Exists(_rootFolder))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temp file and then moving it over the target keeps a half-written file
            // from replacing the old one.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }

    private sealed class Data
    {
        [JsonPropertyName("purposes")]
        public Dictionary<string, List<string>> Purposes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        [JsonPropertyName("places")]
        public List<string> Places { get; set; } = [];
    }
}
