using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zaltavik.Core.Models;

namespace Zaltavik.Mcp.Tools;

/// <summary>
/// How the tools answer: one JSON text per call, item text cut to what the model can take, a
/// version to detect changes made after a read, and fields without their secrets.
/// </summary>
public static class ToolOutput
{
    /// <summary>
    /// The most text get_item returns; update_item refuses to replace the whole text of a longer
    /// item, since it was never fully shown.
    /// </summary>
    public const int MaxContentChars = 50_000;

    // Absent rather than null: a value nobody recorded is left out of the answer. Text is not
    // escaped beyond JSON's needs, so item text reads as written.
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Json(object value) => JsonSerializer.Serialize(value, Options);

    /// <summary>The text, cut at <see cref="MaxContentChars"/>, and whether it was cut.</summary>
    public static (string Text, bool Truncated) Truncate(string text)
        => text.Length <= MaxContentChars ? (text, false) : (text[..MaxContentChars], true);

    /// <summary>
    /// A short hash of the item as saved (header and text): any change to the file gives another
    /// version.
    /// </summary>
    public static string Version(string serialized)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serialized)))[..16].ToLowerInvariant();

    /// <summary>
    /// The fields the model may see: secret fields are left out (only their names are given) and
    /// so are the '_' fields, which hold the item's own bookkeeping.
    /// </summary>
    public static (IReadOnlyDictionary<string, object?> Fields, IReadOnlyList<string> OmittedSecrets) VisibleFields(Note note)
    {
        var fields = new Dictionary<string, object?>();
        var secrets = new List<string>();
        foreach (var (name, value) in note.Fields)
        {
            if (name.StartsWith('_'))
                continue;
            if (FieldDefinitions.Get(note.Fields, name).Type == FieldType.Secret)
                secrets.Add(name);
            else
                fields[name] = value;
        }
        return (fields, secrets);
    }
}
