/*
 * Checks the localisation tables against the source code. It climbs from the test output to the
 * solution folder, then scans the .cs and .xaml files of the three projects with regular
 * expressions for every string key the code hands to Loc. It asserts that each key has English
 * text. Keys that exist only at runtime are added from Core's enums, smart-folder groups and
 * slash-menu items. Another test requires the English and Croatian tables to hold identical keys,
 * no blank text and matching numbered placeholders, and one more checks the dynamic Strings object
 * that XAML bindings read.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;
using Zaltavik.Core.Clipboard.SmartFolders;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Maintenance;
using Zaltavik.Core.Markdown.Editing;
using Zaltavik.Core.Models;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Storage;

namespace Zaltavik.Tests;

/// <summary>The string tables against the keys the source of all three parts asks for.</summary>
public sealed class StringsTests
{
    /// <summary>
    /// A letter-led word followed by one or more dot segments, so ordinary text without a dot is
    /// never taken for a key; later segments may contain hyphens.
    /// </summary>
    private static readonly Regex Key = new(@"^[A-Za-z][A-Za-z0-9]*(\.[A-Za-z0-9-]+)+$");
    /// <summary>
    /// Captures the body of a one-line regular literal, with escapes left as written; the
    /// lookbehind skips literals preceded by $, @ or another quote.
    /// </summary>
    private static readonly Regex Literal = new(@"(?<![$@""])""((?:[^""\\\n]|\\.)*)""");
    /// <summary>
    /// Only the index is captured, so {0} and {0:N2} count as the same placeholder.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)[^}]*\}");

    [Fact]
    public void EveryKeyTheCodeUsesHasEnglishText()
    {
        var en = Loc.GetStrings("en");
        // Ordinal order keeps the failure message stable from run to run.
        var missing = UsedKeys().Where(k => !en.ContainsKey(k)).Order(StringComparer.Ordinal).ToList();
        Assert.True(missing.Count == 0, "Missing in en.json: " + string.Join(", ", missing));
    }

    [Fact]
    public void XamlBindingSourceReadsKeysWithUnderscoresForDots()
    {
        // {Binding Strings.maintenance_run, Source={x:Static Loc.Instance}}.
        dynamic strings = Loc.Instance.Strings;
        // Underscores in the member name stand for the dots of the key.
        Assert.Equal(Loc.T("maintenance.run"), (string)strings.maintenance_run);
    }

    [Fact]
    public void CroatianHoldsTheSameKeysWithTextAndPlaceholders()
    {
        var en = Loc.GetStrings("en");
        var hr = Loc.GetStrings("hr");
        var onlyEn = en.Keys.Except(hr.Keys).Order(StringComparer.Ordinal);
        var onlyHr = hr.Keys.Except(en.Keys).Order(StringComparer.Ordinal);
        Assert.True(!onlyEn.Any() && !onlyHr.Any(),
            $"Only in en.json: {string.Join(", ", onlyEn)}; only in hr.json: {string.Join(", ", onlyHr)}");
        // Placeholders are compared as sets of indices, so {0} used twice in one language and once
        // in the other still passes.
        var bad = en.Keys.Where(k => string.IsNullOrWhiteSpace(en[k]) || string.IsNullOrWhiteSpace(hr[k])
            || !Placeholders(en[k]).SetEquals(Placeholders(hr[k]))).ToList();
        Assert.True(bad.Count == 0, "Blank or with other placeholders: " + string.Join(", ", bad));
    }

    private static HashSet<string> Placeholders(string text) =>
        Placeholder.Matches(text).Select(m => m.Groups[1].Value).ToHashSet();

    private static HashSet<string> UsedKeys()
    {
        // Climbs from the test output folder to the one holding the solution file.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Zaltavik.sln"))) root = root.Parent!;
        // Build output under bin and obj is excluded so that generated copies are not scanned.
        var files = new[] { "Zaltavik.Mcp", "Zaltavik.App", "Zaltavik.Core" }
            .SelectMany(part => Directory.EnumerateFiles(Path.Combine(root.FullName, part), "*.*", SearchOption.AllDirectories))
            .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml"))
            .Where(f => !f.Split(Path.DirectorySeparatorChar).Any(d => d is "bin" or "obj"))
            .Select(f => (Path: f, Text: File.ReadAllText(f))).ToList();
        var keys = new HashSet<string>(StringComparer.Ordinal);

        // XAML names keys through the loc:T markup extension, an indexer path on Loc.Instance, and
        // Strings members whose underscores map back to dots; any use of Loc.Title implies
        // app.title.
        foreach (var (_, s) in files.Where(f => f.Path.EndsWith(".xaml")))
        {
            keys.UnionWith(Regex.Matches(s, @"\{loc:T\s+([^}\s]+)\s*\}").Select(m => m.Groups[1].Value));
            keys.UnionWith(Regex.Matches(s, @"Loc\.Instance\}\s*,\s*Path=\[([^\]]+)\]").Select(m => m.Groups[1].Value));
            keys.UnionWith(Regex.Matches(s, @"\{Binding\s+Strings\.(\w+)").Select(m => m.Groups[1].Value.Replace('_', '.')));
            if (s.Contains("Loc.Title")) keys.Add("app.title");
        }

        foreach (var (_, s) in files.Where(f => f.Path.EndsWith(".cs")))
        {
            // Takes the first argument of each Loc.T or Loc.F call through bracket-aware scanning,
            // so nested calls and commas inside strings do not split it; WholeKeys then keeps only
            // literal keys, so a variable argument adds nothing here.
            var locArgs = Regex.Matches(s, @"\bLoc\.[TF]\(").Select(m => Arguments(s, m.Index + m.Length)[0].Trim()).ToList();
            keys.UnionWith(locArgs.SelectMany(WholeKeys));
            // A helper that passes its string key parameter on to Loc.T/Loc.F (Quote, MoveButton,
            // ArrowButton, Message ...): the literal keys its callers in the file hand it, and
            // nameKey + "Named" where the helper builds a second key from it.
            foreach (Match declaration in Regex.Matches(s, @"\b(\w+)\(([^()]*)\)\s*(=>|\{|$)", RegexOptions.Multiline))
            {
                // Within each method-like declaration, a parameter written exactly as string
                // followed by a name ending in Key or key is a candidate.
                var parameters = declaration.Groups[2].Value.Split(',');
                for (var i = 0; i < parameters.Length; i++)
                {
                    var name = Regex.Match(parameters[i], @"^\s*string\s+(\w*[kK]ey)\s*$").Groups[1].Value;
                    if (name.Length == 0) continue;
                    // Suffixes are the literals the file appends to that parameter inside a Loc
                    // call, for example nameKey + "Named" gives Named; the prepended empty suffix
                    // stands for the parameter used as is.
                    var suffixes = locArgs.Select(a => Regex.Match(a, "^" + name + @"\s*\+\s*""(\w+)""$"))
                        .Where(m => m.Success).Select(m => m.Groups[1].Value).Prepend("").ToList();
                    // A parameter that reaches Loc neither directly nor with a suffix adds
                    // nothing.
                    if (!locArgs.Contains(name) && suffixes.Count == 1) continue;
                    // Each call of that name in the file adds its literal at the parameter's
                    // position once per suffix: a.b with suffixes "" and Named adds a.b and
                    // a.bNamed.
                    foreach (Match call in Regex.Matches(s, @"\b" + declaration.Groups[1].Value + @"\("))
                    {
                        var args = Arguments(s, call.Index + call.Length);
                        // Calls with fewer arguments than the parameter's position are ignored.
                        if (args.Count > i)
                            keys.UnionWith(WholeKeys(args[i]).SelectMany(k => suffixes.Select(x => k + x)));
                    }
                }
            }
            // A family the file builds as "prefix." + value: the whole keys of that family it names.
            foreach (var prefix in Regex.Matches(s, @"""([A-Za-z][\w.]*\.)""\s*\+").Select(m => m.Groups[1].Value).Distinct())
                keys.UnionWith(Literal.Matches(s).Select(m => m.Groups[1].Value).Where(v => v.StartsWith(prefix) && Key.IsMatch(v)));
            // mcpAction.<tool>, read by McpActionDescription for every tool the server offers.
            keys.UnionWith(Regex.Matches(s, @"McpServerTool\(Name = ""(\w+)""").Select(m => "mcpAction." + m.Groups[1].Value));
        }

        // Keys built from Core's values.
        foreach (var status in Enum.GetValues<DocumentStatus>().Select(NoteStatus.Key))
            keys.UnionWith([$"status.{status}", $"status.{status}.hint", $"status.{status}.short"]);
        // Each document kind needs its label plus a .desc entry under the same key.
        foreach (var kind in Enum.GetValues<DocumentKind>())
            keys.UnionWith([DocumentKinds.LabelKey(kind), $"{DocumentKinds.LabelKey(kind)}.desc"]);
        // Field-type keys use the enum member name lowercased.
        foreach (var type in Enum.GetValues<FieldType>().Select(t => t.ToString().ToLowerInvariant()))
            keys.UnionWith([$"fieldType.{type}", $"fieldProps.hint.{type}"]);
        // None is the success value and has no message.
        keys.UnionWith(Enum.GetValues<WorkspaceError>().Where(e => e != WorkspaceError.None).Select(e => $"workspaces.error.{e}"));
        keys.UnionWith(Enum.GetValues<McpClient>().Select(c => $"mcp.target.{c}"));
        // Category ids are camel-cased, so a member named FooBar maps to maintenance.cat.fooBar.
        foreach (var id in Enum.GetValues<MaintenanceCategoryId>().Select(i => JsonNamingPolicy.CamelCase.ConvertName(i.ToString())))
            keys.UnionWith([$"maintenance.cat.{id}", $"maintenance.cat.{id}.desc"]);
        // Every concrete smart-folder group in Core's assembly is built through its parameterless
        // constructor to read its keys; a group lacking one would make CreateInstance throw.
        foreach (var group in typeof(ISmartFolderGroup).Assembly.GetTypes()
                     .Where(t => typeof(ISmartFolderGroup).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                     .Select(t => (ISmartFolderGroup)Activator.CreateInstance(t)!))
        {
            keys.UnionWith([group.NameKey, group.DescriptionKey]);
            // Options without choices contribute only their own label.
            keys.UnionWith(group.OptionDefinitions.SelectMany(o => (o.Choices ?? []).Select(c => c.LabelKey).Append(o.LabelKey)));
        }
        // The empty filter and the code filter together supply the slash-menu labels counted here.
        keys.UnionWith(SlashMenu.Filter("").Concat(SlashMenu.Filter("code")).Select(i => i.LabelKey));
        // MainWindow's delete confirmation: "main.delete" + "Document"/"Note" (+ "s") + "Title"/"Body".
        keys.UnionWith(from noun in new[] { "Document", "Note", "Documents", "Notes" }
                       from part in new[] { "Title", "Body" }
                       select $"main.delete{noun}{part}");
        return keys;
    }

    /// <summary>Literals that are a key on their own, not a piece joined with +.</summary>
    private static IEnumerable<string> WholeKeys(string code) =>
        Literal.Matches(code)
            .Where(m => !code[..m.Index].TrimEnd().EndsWith('+') && !code[(m.Index + m.Length)..].TrimStart().StartsWith('+'))
            .Select(m => m.Groups[1].Value)
            .Where(v => Key.IsMatch(v));

    /// <summary>The top-level arguments of the call whose opening parenthesis ends at <paramref name="start"/>.</summary>
    private static List<string> Arguments(string s, int start)
    {
        // Pieces between top-level commas; depth counts brackets opened since the call's
        // parenthesis.
        var args = new List<string>();
        var depth = 0;
        var from = start;
        for (var i = start; i < s.Length; i++)
        {
            var c = s[i];
            // Skips a quoted literal, hopping over each escaped character so that an escaped quote
            // does not end it; brackets and commas inside are ignored.
            if (c == '"')
            {
                for (i++; i < s.Length && s[i] != '"'; i++)
                    if (s[i] == '\\') i++;
            }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth-- == 0)
            {
                // A closer met at depth 0 is the call's own parenthesis. For T("a", F(x, y)), the
                // comma at depth 0 splits, F's inner comma is ignored, F's ) brings depth from 1
                // to 0, and the final ) returns "a" and F(x, y).
                args.Add(s[from..i]);
                return args;
            }
            else if (c == ',' && depth == 0)
            {
                args.Add(s[from..i]);
                from = i + 1;
            }
        }
        // Text that runs out before the closing parenthesis gives its remainder as the last
        // argument.
        args.Add(s[from..]);
        return args;
    }
}
