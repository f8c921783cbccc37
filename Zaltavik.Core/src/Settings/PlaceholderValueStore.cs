using System.IO;
using System.Text.Json;

namespace Zaltavik.Core.Settings;

/// <summary>
/// Persists the values the user has typed for agent interview placeholders.
/// </summary>
public sealed class PlaceholderValueStore
{
    /// <summary>
    /// One store instance caches the file after its first read, so changes made to the file by
    /// anything else after that are not seen.
    /// </summary>
    private readonly string _filePath;
    private Dictionary<string, string>? _values;

    public PlaceholderValueStore(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>Returns stored values for the requested names, skipping unset ones.</summary>
    public async Task<IReadOnlyDictionary<string, string>> GetAsync(IEnumerable<string> names)
    {
        // Names are filtered before Distinct, so repeated or unset names never reach ToDictionary
        // and cannot throw on a duplicate key.
        var values = await LoadAsync();
        return names
            .Where(values.ContainsKey)
            .Distinct()
            .ToDictionary(name => name, name => values[name]);
    }

    /// <summary>Merges the supplied values into the store and writes it back.</summary>
    public async Task SaveAsync(IReadOnlyDictionary<string, string> newValues)
    {
        // Merge rather than replace: existing names absent from newValues keep their old values.
        var values = await LoadAsync();
        foreach (var (name, value) in newValues)
            values[name] = value;

        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Writing to a sibling temporary file and moving it over the target keeps an interrupted
        // write from leaving a truncated store.
        var tempPath = _filePath + ".tmp";
        await using (var stream = File.Create(tempPath))
            await JsonSerializer.SerializeAsync(
                stream, values, new JsonSerializerOptions { WriteIndented = true });

        File.Move(tempPath, _filePath, overwrite: true);
    }

    private async Task<Dictionary<string, string>> LoadAsync()
    {
        if (_values is not null)
            return _values;

        if (File.Exists(_filePath))
        {
            try
            {
                await using var stream = File.OpenRead(_filePath);
                // A JSON null literal deserializes to null, which is treated as an empty store.
                _values = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream)
                    ?? new Dictionary<string, string>(StringComparer.Ordinal);
            }
            catch (JsonException)
            {
                // A damaged file is treated as empty.
            }
        }

        // Also covers a damaged file: _values stays null after the JsonException and an empty
        // ordinal dictionary is used.
        return _values ??= new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
