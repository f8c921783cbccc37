using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zaltavik.Core.Settings;

/// <summary>
/// The <c>.zaltavik-workspace.json</c> a workspace folder carries: which workspace it belongs to
/// (id and name) and the full path it was registered at. It lets a folder opened again, or by
/// another install, be recognised (<see cref="WorkspaceLocation.Inspect"/>).
/// </summary>
public sealed record WorkspaceMarker(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("location")] string? Location = null)
{
    private const string FileName = ".zaltavik-workspace.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The folder's marker, or null when it has none or it cannot be read as one.</summary>
    public static async Task<WorkspaceMarker?> ReadAsync(string folder)
    {
        var path = Path.Combine(folder, FileName);
        if (!File.Exists(path))
            return null;

        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<WorkspaceMarker>(stream, JsonOptions);
        }
        catch (JsonException)
        {
            // A damaged marker counts as none; the next adopting write replaces it.
            return null;
        }
    }

    /// <summary>
    /// Marks <paramref name="folder"/> as the workspace <paramref name="id"/> named
    /// <paramref name="name"/>. Without <paramref name="adopt"/> a marker that already names a
    /// workspace is left as it is, so a folder is never taken from the workspace that claimed it;
    /// with it, the id and name are written over it. <paramref name="setLocation"/> records the
    /// folder's full path; otherwise the location already recorded is kept.
    /// </summary>
    public static async Task WriteAsync(string folder, string id, string name, bool adopt, bool setLocation = true)
    {
        var existing = await ReadAsync(folder);
        if (!adopt && existing?.Id is { Length: > 0 })
            return;

        var marker = new WorkspaceMarker(id, name, setLocation ? Path.GetFullPath(folder) : existing?.Location);
        await using var stream = File.Create(Path.Combine(folder, FileName));
        await JsonSerializer.SerializeAsync(stream, marker, JsonOptions);
    }
}
