using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;

namespace Zaltavik.App.Editor;

/// <summary>
/// The editor's syntax highlighting: one definition per fence language, made of single-line regex
/// rules (on each line the rule matching first wins, the earlier rule on a tie), plus the markdown
/// definition of the note editor. The colours are the light-theme ones; <see cref="DarkThemeColorizer"/>
/// and <see cref="HighlightToHtml"/> swap them for their dark counterparts.
/// </summary>
public static class EditorHighlighting
{
    /// <summary>
    /// Static fields initialise in textual order, so these two maps must stay above the Role fields
    /// that fill them. Every definition must also stay above the language map, or it would still be
    /// null when the map is built.
    /// </summary>
    private static readonly Dictionary<Color, SolidColorBrush> DarkBrushes = [];
    private static readonly Dictionary<HighlightingColor, (Color Light, Color Dark)> Palette = [];

    /// <summary>
    /// Each role's light colour must be unique, because both lookups key on it alone. A second role
    /// with the same light colour would take over the first one's dark brush.
    /// </summary>
    private static readonly HighlightingColor Comment = Role("#008000", "#6A9955");
    private static readonly HighlightingColor Text = Role("#A31515", "#CE9178");
    private static readonly HighlightingColor Keyword = Role("#0000FF", "#569CD6");
    private static readonly HighlightingColor Number = Role("#098658", "#B5CEA8");
    private static readonly HighlightingColor Tag = Role("#800000", "#4EC9B0");
    private static readonly HighlightingColor Attribute = Role("#E50000", "#9CDCFE");
    private static readonly HighlightingColor Property = Role("#0451A5", "#9CDCFE");
    private static readonly HighlightingColor Variable = Role("#001080", "#4FC1FF");
    private static readonly HighlightingColor Heading = Role("#1F4E99", "#6CB6FF", bold: true);
    private static readonly HighlightingColor Code = Role("#795E26", "#DCDCAA");
    private static readonly HighlightingColor Link = Role("#0B61C4", "#6CB2FF");
    private static readonly HighlightingColor Quote = Role("#6A737D", "#8B949E");
    private static readonly HighlightingColor Inserted = Role("#22863A", "#85E89D");
    private static readonly HighlightingColor Deleted = Role("#B31D28", "#F97583");
    /// <summary>
    /// These two carry no colour and get no palette entry. They keep the surrounding colour in both
    /// themes and add only weight or slant.
    /// </summary>
    private static readonly HighlightingColor Strong = new() { FontWeight = FontWeights.Bold };
    private static readonly HighlightingColor Emphasis = new() { FontStyle = FontStyles.Italic };

    /// <summary>
    /// Rules see one line at a time. An unclosed block comment is coloured to the end of its line,
    /// and the lines after it stay uncoloured.
    /// </summary>
    private const string SlashComments = @"//.*|/\*.*?(\*/|$)";
    private const string QuotedStrings = """
        "(?:[^"\\]|\\.)*"?|'(?:[^'\\]|\\.)*'?
        """;
    /// <summary>
    /// Underscores, a fraction, an exponent and trailing letters count as one number, so
    /// "1_000.5e3f" and "0xFF_FF" are each a single match.
    /// </summary>
    private const string Numbers = @"\b(0[xX][0-9a-fA-F_]+|\d[\d_]*(\.\d+)?([eE][+-]?\d+)?[a-zA-Z]*)\b";

    /// <summary>The note editor's markdown highlighting.</summary>
    public static IHighlightingDefinition Markdown { get; } = Define("MarkDown", RegexOptions.None,
        (@"^\s*(```|~~~).*", Code),
        (@"^#{1,6}\s.*", Heading),
        (@"^\s*>.*", Quote),
        (@"^\s*([-*+]|\d+[.)])(?=\s)", Keyword),
        (@"`[^`]+`", Code),
        (@"\[\[[^\]]+\]\]|!?\[[^\]]*\]\([^)]*\)|<https?://[^>\s]+>", Link),
        (@"\*\*[^*]+\*\*|__[^_]+__", Strong),
        (@"\*[^*\s][^*]*\*|\b_[^_\s][^_]*_\b", Emphasis));

    /// <summary>
    /// A directive matches from the line start, so it wins over any string or comment later on that
    /// line. Verbatim strings double their quotes, and a char literal needs at least one character.
    /// </summary>
    private static readonly IHighlightingDefinition CSharp = Define("C#", RegexOptions.None,
        (SlashComments, Comment),
        (@"^\s*#\s*\w+.*", Keyword),
        (""" \$?@"(?:[^"]|"")*"?|\$?"(?:[^"\\]|\\.)*"?|'(?:[^'\\]|\\.)+' """.Trim(), Text),
        (Words("abstract as async await base bool break byte case catch char checked class const continue decimal default delegate do double else enum event explicit extern false finally fixed float for foreach get goto if implicit in init int interface internal is lock long namespace new null object operator out override params private protected public readonly record ref return sbyte sealed set short sizeof stackalloc static string struct switch this throw true try typeof uint ulong unchecked unsafe ushort using var virtual void volatile when where while yield"), Keyword),
        (Numbers, Number));

    private static readonly IHighlightingDefinition Java = Define("Java", RegexOptions.None,
        (SlashComments, Comment),
        (@"@\w+", Attribute),
        (QuotedStrings, Text),
        (Words("abstract assert boolean break byte case catch char class const continue default do double else enum extends false final finally float for if implements import instanceof int interface long native new null package private protected public record return short static super switch synchronized this throw throws transient true try var void volatile while"), Keyword),
        (Numbers, Number));

    private static readonly IHighlightingDefinition JavaScript = Define("JavaScript", RegexOptions.None,
        (SlashComments, Comment),
        (QuotedStrings + @"|`(?:[^`\\]|\\.)*`?", Text),
        (Words("abstract any as async await boolean break case catch class const constructor continue debugger declare default delete do else enum export extends false finally for from function get if implements import in instanceof interface let new null number of private protected public readonly return set static string super switch this throw true try type typeof undefined var void while with yield"), Keyword),
        (Numbers, Number));

    /// <summary>
    /// Triple quotes must come before the plain string rule. At the same start the earlier rule
    /// wins, and the plain rule would stop at the second quote of a triple quote. The backreference
    /// closes only on the same quote kind, and a string spanning lines is coloured on its first
    /// line only.
    /// </summary>
    private static readonly IHighlightingDefinition Python = Define("Python", RegexOptions.None,
        (@"#.*", Comment),
        ("""[rbfuRBFU]{0,2}("{3}|'{3}).*?(\1|$)""", Text),
        ("""[rbfuRBFU]{0,2}(?:"(?:[^"\\]|\\.)*"?|'(?:[^'\\]|\\.)*'?)""", Text),
        (@"^\s*@[\w.]+", Attribute),
        (Words("and as assert async await break class continue def del elif else except False finally for from global if import in is lambda None nonlocal not or pass raise return self True try while with yield"), Keyword),
        (Numbers, Number));

    private static readonly IHighlightingDefinition Go = Define("Go", RegexOptions.None,
        (SlashComments, Comment),
        (QuotedStrings + @"|`[^`]*`?", Text),
        (Words("bool break byte case chan const continue default defer else error fallthrough false float64 for func go goto if import int int64 interface iota map nil package range return rune select string struct switch true type var"), Keyword),
        (Numbers, Number));

    /// <summary>
    /// A char literal must close after one character or escape, so the lifetime in "&amp;'a str" is
    /// not run on as a string.
    /// </summary>
    private static readonly IHighlightingDefinition Rust = Define("Rust", RegexOptions.None,
        (SlashComments, Comment),
        (""" "(?:[^"\\]|\\.)*"?|'(?:[^'\\]|\\.)' """.Trim(), Text),
        (@"#!?\[[^\]]*\]", Attribute),
        (@"\b\w+!", Variable),
        (Words("as async await bool break const continue crate dyn else enum extern false f64 fn for i32 i64 if impl in let loop match mod move mut pub ref return self Self static str String struct super trait true type u8 u32 u64 unsafe use usize where while"), Keyword),
        (Numbers, Number));

    private static readonly IHighlightingDefinition Sql = Define("SQL", RegexOptions.IgnoreCase,
        (@"--.*|/\*.*?(\*/|$)", Comment),
        (@"'(?:[^']|'')*'?", Text),
        (@"""[^""]*""|\[[^\]]*\]", Property),
        (@"@@?\w+", Variable),
        (Words("add all alter and as asc begin between by case cast check column commit constraint count create cross database declare default delete desc distinct drop else end exec exists foreign from full group having if in index inner insert into is join key left like limit merge not null offset on or order outer over primary procedure references return right rollback select set table then top transaction trigger truncate union unique update values view when where while with"), Keyword),
        (Numbers, Number));

    /// <summary>
    /// A key and a plain string start at the same quote. The key rule comes first, so it wins the
    /// tie when a colon follows.
    /// </summary>
    private static readonly IHighlightingDefinition Json = Define("Json", RegexOptions.None,
        (""" "(?:[^"\\]|\\.)*"(?=\s*:) """.Trim(), Property),
        (""" "(?:[^"\\]|\\.)*"? """.Trim(), Text),
        (Words("true false null"), Keyword),
        (@"-?\b\d+(\.\d+)?([eE][+-]?\d+)?\b", Number));

    /// <summary>
    /// Only a name followed by "=" and a quote is an attribute, so bare words in text content stay
    /// uncoloured.
    /// </summary>
    private static readonly IHighlightingDefinition Xml = Define("XML", RegexOptions.None,
        (@"<!--.*?(-->|$)", Comment),
        (@"<!\[CDATA\[.*?(\]\]>|$)", Text),
        (@"</?[\w:.-]+|/?>|<\?[\w:.-]+|\?>", Tag),
        (@"[\w:.-]+(?=\s*=\s*[""'])", Attribute),
        (""" "[^"]*"|'[^']*' """.Trim(), Text),
        (@"&#?\w+;", Keyword));

    private static readonly IHighlightingDefinition Html = Define("HTML", RegexOptions.IgnoreCase,
        (@"<!--.*?(-->|$)", Comment),
        (@"<!DOCTYPE[^>]*>?", Keyword),
        (@"</?[\w:.-]+|/?>", Tag),
        (@"[\w:.-]+(?=\s*=\s*[""'])", Attribute),
        (""" "[^"]*"|'[^']*' """.Trim(), Text),
        (@"&#?\w+;", Keyword));

    /// <summary>
    /// A property is recognised only at the line start or after "{" or ";", and only before ":".
    /// Hex colours share the number colour.
    /// </summary>
    private static readonly IHighlightingDefinition Css = Define("CSS", RegexOptions.IgnoreCase,
        (@"/\*.*?(\*/|$)", Comment),
        (QuotedStrings, Text),
        (@"@[\w-]+", Keyword),
        (@"(?<=(^|[{;])\s*)-{0,2}[a-z][\w-]*(?=\s*:)", Property),
        (@"#[0-9a-f]{3,8}\b|-?\b\d+(\.\d+)?(px|em|rem|%|vh|vw|pt|s|ms|deg|fr)?", Number),
        (@"![\w]+", Keyword));

    /// <summary>
    /// A parameter must follow whitespace, so the minus inside a word such as Get-Item is not read
    /// as one. Double-quoted strings escape with a backtick, single-quoted ones by doubling the
    /// quote.
    /// </summary>
    private static readonly IHighlightingDefinition PowerShell = Define("PowerShell", RegexOptions.IgnoreCase,
        (@"<#.*?(#>|$)|#.*", Comment),
        (""" "(?:[^"`]|`.)*"?|'(?:[^']|'')*'? """.Trim(), Text),
        (@"\$(\{[^}]*\}|[\w:]+)", Variable),
        (@"\b[a-z]+-[a-z]\w*\b", Property),
        (@"(?<=\s)-[a-z]\w*", Attribute),
        (Words("begin break catch class continue do else elseif end enum exit filter finally for foreach function if in param process return switch throw trap try until while"), Keyword),
        (Numbers, Number));

    /// <summary>
    /// The lookbehind keeps "$#" and a "#" inside a word, as in "a#b", from starting a comment.
    /// </summary>
    private static readonly IHighlightingDefinition Bash = Define("Bash", RegexOptions.None,
        (@"(?<![\w$])#.*", Comment),
        (""" "(?:[^"\\]|\\.)*"?|'[^']*'? """.Trim(), Text),
        (@"\$(\{[^}]*\}|\w+|[@#?$!*0-9-])", Variable),
        (@"(?<=\s)--?[\w-]+", Attribute),
        (Words("case do done echo elif else esac exit export fi for function if in local read return set shift source then until while"), Keyword),
        (Numbers, Number));

    private static readonly IHighlightingDefinition Yaml = Define("YAML", RegexOptions.None,
        (@"(?<!\S)#.*", Comment),
        (@"^\s*(-\s+)?[\w.\- ""']+?(?=\s*:(\s|$))", Property),
        (QuotedStrings, Text),
        (@"^\s*(-{3}|\.{3})\s*$|[&*][\w-]+", Keyword),
        (Words("true false null yes no on off"), Keyword),
        (Numbers, Number));

    private static readonly IHighlightingDefinition Ini = Define("INI", RegexOptions.None,
        (@"^\s*[;#].*", Comment),
        (@"^\s*\[[^\]]*\]", Keyword),
        (@"^\s*[\w.\-]+(?=\s*[=:])", Property),
        (QuotedStrings, Text));

    /// <summary>
    /// Header lines come first so the "+++" and "---" file lines are not coloured as inserted or
    /// deleted; at the same start the earlier rule wins.
    /// </summary>
    private static readonly IHighlightingDefinition Diff = Define("Diff", RegexOptions.None,
        (@"^(\+\+\+|---|diff |index ).*", Keyword),
        (@"^@@.*", Property),
        (@"^\+.*", Inserted),
        (@"^-.*", Deleted));

    /// <summary>Fence ids, their usual aliases and the definition names, all matched ignoring case.</summary>
    private static readonly Dictionary<string, IHighlightingDefinition> ByLanguage = new(StringComparer.OrdinalIgnoreCase)
    {
        ["markdown"] = Markdown, ["md"] = Markdown,
        ["csharp"] = CSharp, ["cs"] = CSharp, ["c#"] = CSharp,
        ["java"] = Java,
        ["javascript"] = JavaScript, ["js"] = JavaScript, ["jsx"] = JavaScript,
        ["typescript"] = JavaScript, ["ts"] = JavaScript, ["tsx"] = JavaScript,
        ["python"] = Python, ["py"] = Python,
        ["go"] = Go, ["golang"] = Go,
        ["rust"] = Rust, ["rs"] = Rust,
        ["sql"] = Sql,
        ["json"] = Json,
        ["xml"] = Xml, ["xaml"] = Xml, ["svg"] = Xml,
        ["html"] = Html, ["htm"] = Html,
        ["css"] = Css,
        ["powershell"] = PowerShell, ["ps1"] = PowerShell, ["pwsh"] = PowerShell, ["ps"] = PowerShell,
        ["bash"] = Bash, ["sh"] = Bash, ["shell"] = Bash, ["zsh"] = Bash,
        ["yaml"] = Yaml, ["yml"] = Yaml,
        ["ini"] = Ini, ["toml"] = Ini,
        ["diff"] = Diff, ["patch"] = Diff,
    };

    /// <summary>
    /// The definition for a fence language ("sql", "cs"…) or a definition name ("SQL", "C#"…), or
    /// null for plain text and languages without one.
    /// </summary>
    public static IHighlightingDefinition? ForLanguage(string language) =>
        ByLanguage.GetValueOrDefault(language.Trim());

    /// <summary>
    /// <paramref name="code"/> as HTML-encoded text with each highlighted part in a styled span, in
    /// the light or the dark colours; without a definition for the language, only encoded.
    /// </summary>
    public static string HighlightToHtml(string language, string code, bool isDark)
    {
        // The name is trimmed; an unknown one gives encoded text with no spans.
        if (ForLanguage(language) is not { } definition)
            return WebUtility.HtmlEncode(code);

        var document = new TextDocument(code);
        var highlighter = new DocumentHighlighter(document, definition);
        var html = new StringBuilder(code.Length * 2);
        // Marks how far text has been written. Gaps between sections, line breaks included, are
        // written encoded but unstyled. Sections are taken to arrive in increasing offset order
        // without overlap; otherwise a gap length would be negative.
        var position = 0;
        for (var number = 1; number <= document.LineCount; number++)
        {
            foreach (var section in highlighter.HighlightLine(number).Sections)
            {
                html.Append(WebUtility.HtmlEncode(document.GetText(position, section.Offset - position)))
                    .Append("<span style=\"").Append(Style(section.Color, isDark)).Append("\">")
                    .Append(WebUtility.HtmlEncode(document.GetText(section.Offset, section.Length)))
                    .Append("</span>");
                position = section.Offset + section.Length;
            }
        }

        // The tail after the last section is written here; for code with no sections, this is the
        // whole text.
        return html.Append(WebUtility.HtmlEncode(code[position..])).ToString();
    }

    /// <summary>The dark-theme brush for a highlighting colour, or null for any other colour.</summary>
    internal static SolidColorBrush? DarkBrushFor(Color light) => DarkBrushes.GetValueOrDefault(light);

    private static string Style(HighlightingColor color, bool isDark)
    {
        var style = new StringBuilder();
        // Colourless rules such as Strong miss the palette and get only weight or style. A rule
        // with neither yields an empty style attribute.
        if (Palette.TryGetValue(color, out var colors))
        {
            var c = isDark ? colors.Dark : colors.Light;
            // Alpha is dropped: the light Number colour gives "color:#098658;".
            style.Append($"color:#{c.R:X2}{c.G:X2}{c.B:X2};");
        }
        if (color.FontWeight == FontWeights.Bold)
            style.Append("font-weight:bold;");
        if (color.FontStyle == FontStyles.Italic)
            style.Append("font-style:italic;");
        return style.ToString();
    }

    private static HighlightingColor Role(string light, string dark, bool bold = false)
    {
        var lightColor = (Color)ColorConverter.ConvertFromString(light);
        var darkColor = (Color)ColorConverter.ConvertFromString(dark);
        var color = new HighlightingColor
        {
            Foreground = new SimpleHighlightingBrush(lightColor),
            FontWeight = bold ? FontWeights.Bold : null,
        };
        var darkBrush = new SolidColorBrush(darkColor);
        // Frozen so the one brush can be set on every text run that needs it and used from any
        // thread.
        darkBrush.Freeze();
        DarkBrushes[lightColor] = darkBrush;
        Palette[color] = (lightColor, darkColor);
        return color;
    }

    /// <summary>A pattern matching any of the space-separated words as a whole word.</summary>
    private static string Words(string words) => @"\b(?:" + string.Join('|', words.Split(' ')) + @")\b";

    /// <summary>
    /// Rules are added in the given order, which decides ties at the same start. CultureInvariant
    /// keeps IgnoreCase independent of the current culture.
    /// </summary>
    private static IHighlightingDefinition Define(string name, RegexOptions options, params (string Pattern, HighlightingColor Color)[] rules)
    {
        var definition = new Definition(name);
        foreach (var (pattern, color) in rules)
            definition.MainRuleSet.Rules.Add(new HighlightingRule { Regex = new Regex(pattern, options | RegexOptions.CultureInvariant), Color = color });
        return definition;
    }

    private sealed class Definition(string name) : IHighlightingDefinition
    {
        public string Name { get; } = name;
        public HighlightingRuleSet MainRuleSet { get; } = new();
    }
}
