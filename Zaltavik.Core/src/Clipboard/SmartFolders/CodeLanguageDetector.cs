using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zaltavik.Core.Clipboard.SmartFolders;

/// <summary>
/// Guesses whether a text is code and in which language, from weighted signals: each
/// signal that matches adds its weight once to its language. Ids are the code fence ids of
/// <see cref="Markdown.Editing.CodeLanguages"/>. Plain prose stays below the threshold.
/// </summary>
public static class CodeLanguageDetector
{
    /// <summary>The lowest winning score that counts as code; one loose keyword never reaches it.</summary>
    private const int MinScore = 4;

    /// <summary>Only the start of a long text is scanned, since groups detect every item on each build.</summary>
    private const int SampleLength = 4000;

    /// <summary>
    /// Grouped by language; on a tie the language listed first wins, so JavaScript beats
    /// TypeScript when no type annotation is seen.
    /// </summary>
    private static readonly (string Id, int Weight, Regex Pattern)[] Signals =
    [
        ("json", 2, R("""^\s*"[^"\n]+"\s*:\s*""")),
        ("html", 6, R(@"(?i)<!DOCTYPE\s+html")),
        ("html", 3, R(@"(?i)<(html|head|body|div|span|p|a|ul|ol|li|table|tr|td|script|style|br|img|h[1-6]|form|input|button)\b[^>]*>")),
        ("html", 2, R(@"</[\w:.-]+>")),
        ("xml", 6, R(@"^\s*<\?xml\b")),
        ("xml", 2, R(@"</[\w:.-]+>")),
        ("xml", 2, R(@"<[\w:.-]+(\s+[\w:.-]+=""[^""]*"")*\s*/?>\s*<[\w:.-]+")),
        ("csharp", 4, R(@"^\s*using\s+System(\.\w+)*\s*;")),
        ("csharp", 3, R(@"^\s*namespace\s+[\w.]+\s*[;{]?\s*$")),
        ("csharp", 3, R(@"\b(public|private|protected|internal)\s+((static|readonly|async|override|sealed|abstract)\s+)*(class|record|interface|void|string|int|bool|var|Task)\b")),
        ("csharp", 4, R(@"\bConsole\.Write(Line)?\(|\{\s*get;\s*(set;|init;)?\s*\}")),
        ("csharp", 2, R(@"\b(string|int|bool|var)\s+\w+\s*=[^=]|\$""")),
        ("java", 3, R(@"\b(public|private|protected)\s+((static|final|abstract)\s+)*(class|void|String|int|boolean)\b")),
        ("java", 4, R(@"\bSystem\.out\.print|^\s*import\s+java\.")),
        ("java", 3, R(@"\bString\[\]\s*\w+|^\s*package\s+[\w.]+;")),
        ("java", 2, R(@"@Override\b|\bboolean\b")),
        ("javascript", 2, R(@"\b(const|let)\s+\w+\s*=")),
        ("javascript", 3, R(@"\bfunction\s*\w*\s*\([^)]*\)\s*\{")),
        ("javascript", 4, R(@"\bconsole\.(log|error|warn)\(")),
        ("javascript", 3, R(@"\b(document|window)\.\w|\brequire\(['""]|^\s*import\s.+\sfrom\s+['""]")),
        ("javascript", 2, R(@"===|!==|\)\s*=>\s*\{")),
        ("typescript", 2, R(@"\b(const|let)\s+\w+\s*[=:]")),
        ("typescript", 3, R(@"^\s*import\s.+\sfrom\s+['""]|^\s*export\s+(default\s+)?(function|const|class|interface)")),
        ("typescript", 3, R(@"(?<=\w\??\s*):\s*(string|number|boolean|any|void|unknown)\b")),
        ("typescript", 3, R(@"^\s*(export\s+)?(interface\s+\w+\s*\{|type\s+\w+\s*=)")),
        ("python", 4, R(@"^\s*def\s+\w+\s*\([^)]*\)\s*(->\s*[\w\[\], .]+)?:\s*$")),
        ("python", 2, R(@"^\s*(from\s+[\w.]+\s+)?import\s+[\w., ]+$")),
        ("python", 2, R(@"^\s*(if|elif|else|for|while|with|try|except|class)\b[^{};]*:\s*$")),
        ("python", 2, R(@"\bself\.\w|__(name|init|main)__")),
        ("python", 1, R(@"\bprint\(|\b(None|True|False)\b")),
        ("sql", 2, R(@"(?i)\bselect\s[\s\S]+?\sfrom\s+\w")),
        ("sql", 2, R(@"\b(SELECT|FROM|WHERE|JOIN|GROUP BY|ORDER BY|INSERT INTO|VALUES)\b")),
        ("sql", 4, R(@"(?i)\b(insert\s+into|update\s+\w+\s+set|delete\s+from|create\s+(table|view|index|procedure)|alter\s+table|drop\s+table)\b")),
        ("sql", 2, R(@"(?i)\bwhere\s+[\w.]+\s*(=|<>|!=|<|>|\blike\b|\bin\b|\bis\b)")),
        ("sql", 1, R(@"(?i)\b(inner\s+join|left\s+join|group\s+by|order\s+by)\b")),
        ("powershell", 4, R(@"\b(Get|Set|New|Remove|Add|Write|Invoke|Start|Stop|Import|Export|Test|Out|ConvertTo|ConvertFrom|Select|Where|ForEach)-[A-Z]\w+")),
        ("powershell", 3, R(@"\$_\b|\$PSScriptRoot|\$env:\w+|\[(string|int|switch|bool)\]\$")),
        ("powershell", 2, R(@"\s-(eq|ne|gt|lt|ge|le|like|match)\s|(?i)^\s*param\s*\(")),
        ("powershell", 1, R(@"\$\w+\s*=")),
        ("bash", 6, R(@"^#!\s*/(usr/)?bin/(env\s+)?(ba|z)?sh")),
        ("bash", 3, R(@"^\s*(sudo|apt-get|apt|yum|brew|chmod|chown|export|kubectl|docker|wget|curl)\s+\S")),
        ("bash", 2, R(@"^\s*(\$\s+)?(echo|cd|ls|grep|git|npm|pip|dotnet|mkdir|rm|cp|mv)\s+\S")),
        ("bash", 3, R(@"\|\s*(grep|awk|sed|xargs|sort|uniq|head|tail|wc)\b|^\s*(fi|done|esac)\s*$|;\s*(then|do)\b")),
        ("bash", 2, R(@"\$\{\w+\}|\$\(\w")),
        ("bash", 1, R(@"\s--?[a-z][\w-]*")),
        ("css", 4, R(@"(?<=[\w\])*-]\s*)\{\s*[\w-]+\s*:\s*[^;{}]+;")),
        ("css", 3, R(@"^\s*@(media|import|font-face|keyframes)\b")),
        ("css", 2, R(@"^\s*(color|background(-color)?|margin|padding|display|font-(size|family|weight)|border|width|height)\s*:\s*[^;]+;")),
        ("go", 2, R(@"^package\s+\w+\s*$|^import\s+\(")),
        ("go", 4, R(@"\bfunc\s+(\(\w+\s+\*?\w+\)\s*)?\w+\s*\(|\bif\s+err\s*!=\s*nil")),
        ("go", 2, R(@"(?<=\w\s*):=")),
        ("go", 3, R(@"\bfmt\.\w+\(")),
        ("rust", 3, R(@"\bfn\s+\w+\s*(<[^>]*>)?\s*\(")),
        ("rust", 4, R(@"\blet\s+mut\b|\b(println|format|panic)!\(|\bvec!\[|^\s*use\s+(std|crate)::")),
        ("rust", 2, R(@"\bimpl\b.*\{|&(mut\s+)?(str|self)\b")),
        ("diff", 6, R(@"^@@ -\d+(,\d+)? \+\d+(,\d+)? @@|^diff --git ")),
        ("diff", 3, R(@"^(---|\+\+\+) [ab]/")),
        ("ini", 2, R(@"^\s*\[[\w .-]+\]\s*$")),
        ("ini", 2, R(@"^[\w.-]+\s*=\s*[^;]*$")),
        ("mermaid", 6, R(@"^\s*((graph|flowchart)\s+(TD|TB|BT|RL|LR)\b|sequenceDiagram\b|classDiagram\b|stateDiagram(-v2)?\b|erDiagram\b)")),
        ("yaml", 2, R(@"^---\s*$")),
    ];

    /// <summary>The best guess for <paramref name="text"/>, or null when it does not read as code.</summary>
    public static LanguageGuess? Detect(string text)
    {
        var sample = text.Length > SampleLength ? text[..SampleLength] : text;
        var scores = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (id, weight, pattern) in Signals)
        {
            if (pattern.IsMatch(sample))
            {
                scores[id] = scores.GetValueOrDefault(id) + weight;
            }
        }

        // Whole-text structure that no single pattern sees: valid JSON, or lines that are all
        // YAML keys and list items.
        if (IsJson(text))
        {
            scores["json"] = scores.GetValueOrDefault("json") + 6;
        }

        if (IsYaml(sample))
        {
            scores["yaml"] = scores.GetValueOrDefault("yaml") + 4;
        }

        // OrderByDescending is stable, so ties keep the signal order.
        var best = scores.OrderByDescending(kv => kv.Value).FirstOrDefault();
        return best.Value >= MinScore ? new LanguageGuess(best.Key, best.Value) : null;
    }

    /// <summary>An object or array that parses; bare numbers and strings are not code.</summary>
    private static bool IsJson(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length < 2 || (trimmed[0] != '{' && trimmed[0] != '['))
        {
            return false;
        }

        try
        {
            using var _ = JsonDocument.Parse(trimmed);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Three or more lines, each a comment, a key or a list item, with at least one key and at
    /// least one nested or listed line - flat "Name: value" lines and plain bullet lists alone
    /// read as prose.
    /// </summary>
    private static bool IsYaml(string text)
    {
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
        return lines.Count >= 3
            && lines.All(l => YamlLine.IsMatch(l))
            && lines.Any(l => YamlKey.IsMatch(l))
            && lines.Any(l => l.StartsWith(' ') || l.TrimStart().StartsWith("- ", StringComparison.Ordinal));
    }

    private static readonly Regex YamlLine = R(@"^\s*(#.*|---|-\s+\S.*|(-\s+)?[\w.-]+:(\s+[^\s{;].*)?)$");
    private static readonly Regex YamlKey = R(@"^\s*(-\s+)?[\w.-]+:(\s|$)");

    private static Regex R(string pattern) => new(pattern, RegexOptions.Multiline | RegexOptions.CultureInvariant);
}
