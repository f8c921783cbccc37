namespace Zaltavik.Core.Clipboard.SmartFolders;

/// <summary>One built smart folder: the items a group put under one key.</summary>
/// <param name="GroupId">Id of the group that built it.</param>
/// <param name="Key">Folder key, unique across all groups; the tree selects folders by it.</param>
/// <param name="Title">Display title, already localized.</param>
/// <param name="Items">The folder's items in display order.</param>
/// <param name="IconExecutable">Executable whose icon labels the folder, or null for none.</param>
public sealed record SmartFolder(
    string GroupId,
    string Key,
    string Title,
    IReadOnlyList<ClipboardItem> Items,
    string? IconExecutable)
{
    public int Count => Items.Count;
}

/// <summary>An enabled group with the non-empty folders it built, ready for display.</summary>
public sealed record SmartFolderGroupView(ISmartFolderGroup Group, IReadOnlyList<SmartFolder> Folders);
