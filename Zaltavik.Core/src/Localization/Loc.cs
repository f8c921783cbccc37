using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Zaltavik.Core.Localization;

/// <summary>
/// String tables shared by every project - the JSON resources compiled into
/// <c>Strings/*.json</c> next to this file. Any project (or test) can read them;
/// no view model state, no Settings dependency.
/// </summary>
/// <remarks>
/// Adding a language is one JSON file plus one entry in <see cref="SupportedLanguages"/>.
/// A missing key falls back to English, then to the key itself, so nothing
/// ever shows a blank in the UI.
/// </remarks>
public static class Loc
{
    /// <summary>The language everything falls back to.</summary>
    public const string DefaultLanguage = "en";

    /// <summary>What the Settings dropdown offers - grows with every translation added.</summary>
    private static readonly IReadOnlyList<LanguageInfo> SupportedLanguages =
    [
        new("en", "English"),
        new("hr", "Hrvatski")
    ];

    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Cache = new();

    /// <summary>
    /// English loads first and stays loaded; a missing English resource throws when the type
    /// initializes.
    /// </summary>
    private static IReadOnlyDictionary<string, string> _fallback = Load(DefaultLanguage);
    private static IReadOnlyDictionary<string, string> _current = _fallback;

    /// <summary>The languages this build ships, for a language picker.</summary>
    public static IReadOnlyList<LanguageInfo> Languages => SupportedLanguages;

    /// <summary>The program's name in the current language, for title bars that XAML binds.</summary>
    public static string Title => T("app.title");

    /// <summary>The strings as a XAML binding source (<see cref="LocBindingSource"/>).</summary>
    public static LocBindingSource Instance { get; } = new();

    /// <summary>The code the current strings are for.</summary>
    public static string Language { get; private set; } = DefaultLanguage;

    /// <summary>Switches the active strings. Unknown languages fall back to English.</summary>
    /// <remarks>Also sets the UI culture, for the current thread and for new ones.</remarks>
    public static void Initialize(string languageCode)
    {
        var code = Normalize(languageCode);
        Language = code;
        _current = Load(code);

        // The code has already been normalized, so only shipped codes reach the culture lookup.
        var culture = CultureInfo.GetCultureInfo(code);
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    /// <summary>The shipped code for <paramref name="languageCode"/>, falling back to English for unknown ones.</summary>
    public static string Normalize(string? languageCode)
    {
        var code = languageCode?.Trim().ToLowerInvariant();
        // Comparison is exact against lower-case codes, which is why the input is lower-cased
        // first; null or blank becomes English.
        return SupportedLanguages.Any(l => l.Code == code) ? code! : DefaultLanguage;
    }

    /// <summary>
    /// An empty string in the current language counts as found and is returned as-is.
    /// </summary>
    public static string T(string key) =>
        _current.TryGetValue(key, out var text) || _fallback.TryGetValue(key, out text)
            ? text
            : key;

    public static string F(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key), args);

    /// <summary>A language's strings, read straight from its file - <see cref="string.Empty"/> values preserved.</summary>
    /// <remarks>For the consistency checks and the coverage report, which must see what the file actually holds.</remarks>
    public static IReadOnlyDictionary<string, string> GetStrings(string languageCode) => Load(languageCode);

    private static IReadOnlyDictionary<string, string> Load(string code)
    {
        lock (Cache)
        {
            // Each file is parsed once per process; the lock also guards the first load against
            // two threads racing.
            if (Cache.TryGetValue(code, out var cached))
                return cached;

            var assembly = typeof(Loc).Assembly;
            var resourceName = $"Zaltavik.Core.Localization.Strings.{code}.json";
            using var stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException($"Missing language resource '{resourceName}'.");

            // A JSON null body turns into an empty table, so every key falls back.
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
            Cache[code] = values;
            return values;
        }
    }
}

/// <param name="Code">The culture code the strings file is keyed by.</param>
/// <param name="NativeName">The language's own name for itself, for the Settings dropdown.</param>
public sealed record LanguageInfo(string Code, string NativeName)
{
    /// <summary>
    /// Lets a dropdown bound to these records show the native name.
    /// </summary>
    public override string ToString() => NativeName;
}
