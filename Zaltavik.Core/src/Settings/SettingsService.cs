using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zaltavik.Core.Settings;

/// <summary>
/// Reads and writes settings as a human-readable JSON file, replacing
/// the file atomically to avoid losing settings after an interrupted write.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private readonly string _filePath;
    /// <summary>
    /// String enum conversion keeps enum values readable in the file and makes renaming an enum
    /// member a format change.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public SettingsService(string filePath)
    {
        _filePath = filePath;
    }

    /// <inheritdoc />
    public AppSettings Current { get; private set; } = new();

    /// <summary>Returns the settings file or fresh defaults, and keeps them as <see cref="Current"/>.</summary>
    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default) =>
        Current = await ReadAsync(cancellationToken);

    private async Task<AppSettings> ReadAsync(CancellationToken cancellationToken)
    {
        // A missing file is a first run, not an error; nothing is created until SaveAsync.
        if (!File.Exists(_filePath))
            return new AppSettings();

        try
        {
            await using var stream = File.OpenRead(_filePath);
            return await JsonSerializer.DeserializeAsync<AppSettings>(
                       stream, JsonOptions, cancellationToken)
                   ?? new AppSettings();
        }
        catch (JsonException)
        {
            // A damaged file should not prevent the application from opening.
            File.Move(_filePath, _filePath + ".bad", overwrite: true);
            // The damaged file has already been moved aside to ".bad", replacing any earlier one,
            // so the next save does not overwrite the only copy.
            return new AppSettings();
        }
    }

    /// <summary>Writes settings through a temporary file.</summary>
    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // The temporary file sits beside the target so the final move stays within one folder.
        var tempPath = _filePath + ".tmp";

        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(
                stream, settings, JsonOptions, cancellationToken);
        }

        // Called only after the stream is disposed, so the temporary file is fully flushed and
        // closed before it replaces the target.
        await ReplaceAsync(tempPath, cancellationToken);
        Current = settings;
    }

    private async Task ReplaceAsync(string tempPath, CancellationToken cancellationToken)
    {
        // With no existing target a plain move is enough; otherwise overwrite swaps the file in
        // one step.
        if (!File.Exists(_filePath))
        {
            File.Move(tempPath, _filePath);
            return;
        }

        File.Move(tempPath, _filePath, overwrite: true);
        await Task.CompletedTask;
    }
}
