using System.Globalization;

namespace Zaltavik.Core.Clipboard.SmartFolders;

/// <summary>
/// Typed reads of stored option values. A missing or unreadable value falls back to the
/// option's <see cref="SmartFolderOption.Default"/>, the same way the options dialog does.
/// </summary>
public static class SmartFolderOptionValues
{
    public static bool Bool(IReadOnlyDictionary<string, string> values, SmartFolderOption option) =>
        bool.TryParse(values.GetValueOrDefault(option.Key), out var value) ? value : bool.Parse(option.Default);

    /// <summary>A value that is not one of the option's choices reads as the default.</summary>
    public static string Choice(IReadOnlyDictionary<string, string> values, SmartFolderOption option)
    {
        var value = values.GetValueOrDefault(option.Key);
        return option.Choices?.Any(c => c.Value == value) == true ? value! : option.Default;
    }

    /// <summary>The number, clamped to the option's inclusive Min..Max range.</summary>
    public static int Number(IReadOnlyDictionary<string, string> values, SmartFolderOption option)
    {
        var value = int.TryParse(values.GetValueOrDefault(option.Key), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : int.Parse(option.Default, CultureInfo.InvariantCulture);
        return Math.Clamp(value, option.Min, option.Max);
    }
}
