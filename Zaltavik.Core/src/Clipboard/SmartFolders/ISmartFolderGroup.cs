namespace Zaltavik.Core.Clipboard.SmartFolders;

/// <summary>
/// One family of clipboard smart folders, registered with <see cref="SmartFolderService"/>.
/// A group stamps what it needs onto each captured item and later sorts the history into
/// its folders.
/// </summary>
public interface ISmartFolderGroup
{
    /// <summary>Stable id; also the prefix of the group's option keys in settings.</summary>
    string Id { get; }

    /// <summary>Loc key of the group's display name.</summary>
    string NameKey { get; }

    /// <summary>Loc key of the one-line description shown in the settings dialog.</summary>
    string DescriptionKey { get; }

    /// <summary>Default display position; lower comes first.</summary>
    int Order { get; }

    /// <summary>The options the settings dialog builds a form from; empty for none.</summary>
    IReadOnlyList<SmartFolderOption> OptionDefinitions { get; }

    /// <summary>Applies option values keyed by option key, without the group id prefix.</summary>
    void Configure(IReadOnlyDictionary<string, string> values);

    /// <summary>Called for every capture, new or bumped, before the item becomes visible.</summary>
    void Capture(ClipboardItem item, ClipboardCapture capture);

    /// <summary>
    /// Called when an item is pasted or copied back out of the history. Groups that do not
    /// care about uses keep this empty body.
    /// </summary>
    void Use(ClipboardItem item)
    {
    }

    /// <summary>The group's folders for the given history items.</summary>
    IReadOnlyList<SmartFolder> Build(IReadOnlyList<ClipboardItem> items);
}
