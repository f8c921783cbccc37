namespace Zaltavik.Core.Storage;

/// <summary>
/// The open root folder and its well-known sub-folders;
/// set to the chosen folder once one is opened, before any document is read or written.
/// The paths are read lazily, so the root folder becomes effective without a restart.
/// </summary>
public sealed class RootFolderPaths
{
    /// <summary>
    /// Null until Set is called; every path property throws until then.
    /// </summary>
    private string? _root;

    /// <summary>The absolute path of the open root folder.</summary>
    /// <exception cref="InvalidOperationException">No root folder has been opened yet.</exception>
    public string Root => _root ?? throw new InvalidOperationException("Root folder has not been set yet.");

    /// <summary>The notes collection folder (.md documents).</summary>
    public string Notes => Path.Combine(Root, RootFolderService.NotesFolder);

    /// <summary>The secure notes collection folder (encrypted .enc).</summary>
    public string Vault => Path.Combine(Root, RootFolderService.VaultFolder);

    /// <summary>The projects folder (project areas of the same structure).</summary>
    public string Projects => Path.Combine(Root, RootFolderService.ProjectsFolder);

    /// <summary>The clipboard inbox folder (incoming clipboard conversions).</summary>
    public string Clipboard => Path.Combine(Root, RootFolderService.ClipboardFolder);

    /// <summary>The templates folder (.md templates stamped into new notes).</summary>
    public string Templates => Path.Combine(Root, RootFolderService.TemplatesFolder);

    /// <summary>The workspace metadata folder (.zaltavik).</summary>
    public string Meta => Path.Combine(Root, RootFolderService.MetaFolder);

    /// <summary>Makes a root folder the active one for everything reading paths afterwards.</summary>
    public void Set(string root) => _root = root;
}
