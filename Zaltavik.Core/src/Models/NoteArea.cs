namespace Zaltavik.Core.Models;

using System.Text.Json.Serialization;

/// <summary>منطقه‌ای که یادداشت در آن است.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum NoteArea
{
    /// <summary>یادداشت‌های مستقل همیشه ماندگار.</summary>
    Snippets,

    /// <summary>
    /// Notes that belong to a project.
    /// </summary>
    Projects,

    /// <summary>یک فولدر مشخص در داخل خزانه اصلی.</summary>
    Vault
}
