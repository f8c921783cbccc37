/*
 * Reads the settings file without modifying it and returns the settings together with an optional
 * error. Instead of throwing, it falls back to default settings when the file is missing, null,
 * malformed or unreadable. Parsed settings go through WorkspaceCatalog.Normalize before they are
 * returned.
 */
namespace Zaltavik.Mcp;

using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Zaltavik.Core.Settings;

public sealed record McpSettingsResult(AppSettings Settings, string? Error);

public static class McpSettingsReader
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Read-only settings lookup; the server never rewrites the file.
    /// </summary>
    public static async Task<McpSettingsResult> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        // A missing file is not an error: the result is default settings with no message.
        if (!File.Exists(path)) return new McpSettingsResult(new AppSettings(), null);
        try
        {
            // Sharing ReadWrite and Delete lets another process keep writing or replacing the file
            // while it is read here.
            await using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var settings = await JsonSerializer.DeserializeAsync<AppSettings>(
                stream, JsonOptions, cancellationToken) ?? new AppSettings();
            WorkspaceCatalog.Normalize(settings);
            return new McpSettingsResult(settings, null);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // The error text is fixed and the exception detail is not passed on. Cancellation is
            // not caught, so it propagates.
            return new McpSettingsResult(new AppSettings(), "settings.json could not be read.");
        }
    }
}
