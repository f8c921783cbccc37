namespace Zaltavik.Core.Clipboard.SmartFolders;

/// <summary>
/// Groups the items that read as code by their detected language, one folder per language.
/// Items that are not code appear in no folder.
/// </summary>
public sealed class LanguageGroup : ISmartFolderGroup
{
    public const string GroupId = "lang";

    /// <summary>Folder titles by detector id; an id missing here shows as itself.</summary>
    private static readonly Dictionary<string, string> Titles = new(StringComparer.Ordinal)
    {
        ["sql"] = "SQL", ["csharp"] = "C#", ["json"] = "JSON", ["xml"] = "XML",
        ["powershell"] = "PowerShell", ["bash"] = "Bash", ["yaml"] = "YAML",
        ["javascript"] = "JavaScript", ["typescript"] = "TypeScript", ["html"] = "HTML",
        ["css"] = "CSS", ["python"] = "Python", ["java"] = "Java", ["go"] = "Go",
        ["rust"] = "Rust", ["diff"] = "Diff", ["ini"] = "INI", ["mermaid"] = "Mermaid",
    };

    public string Id => GroupId;

    string ISmartFolderGroup.NameKey => "smart.lang.name";
    public string DescriptionKey => "smart.lang.desc";
    public int Order => 20;

    public IReadOnlyList<SmartFolderOption> OptionDefinitions { get; } = [];

    public void Configure(IReadOnlyDictionary<string, string> values)
    {
    }

    public void Capture(ClipboardItem item, ClipboardCapture capture)
    {
        // Nothing is stamped: the language comes from the text at build time, so pinned and
        // restored items (which carry no capture) are sorted the same way, and the toolkit's
        // code filter, which runs the same detector, always agrees with these folders.
    }

    public IReadOnlyList<SmartFolder> Build(IReadOnlyList<ClipboardItem> items)
    {
        // Keys carry the group id so they cannot collide with another group's folder keys.
        return items
            .Select(item => (Item: item, Guess: CodeLanguageDetector.Detect(item.Text)))
            .Where(x => x.Guess is not null)
            .GroupBy(x => x.Guess!.Id)
            .Select(g => new SmartFolder(GroupId, GroupId + "." + g.Key, Titles.GetValueOrDefault(g.Key, g.Key),
                g.Select(x => x.Item).ToList(), null))
            .OrderByDescending(f => f.Count)
            .ThenBy(f => f.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
