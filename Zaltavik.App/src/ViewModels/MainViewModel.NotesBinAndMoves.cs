using System.ComponentModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Zaltavik.App.Sharing;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Markdown;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Storage;
using Zaltavik.Core.Vault;

namespace Zaltavik.App.ViewModels;

/// <summary>The left pane: the folder tree, the notes in the selected folder and the active note.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Deletes a template; the return value is the error message, or null.
    /// The built-in <c>default.md</c> is never deletable, and neither is any of
    /// the per-note Kind templates.
    /// </summary>
    public Task<string?> DeleteTemplateAsync(MainListItem template)
    {
        // The name is compared without regard to case, so "Default.md" is protected too.
        if (PathOf(template).Equals("default.md", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult<string?>(Loc.T("main.defaultTemplateCantDelete"));
        }
        if (DocumentKinds.IsKindTemplateFile(PathOf(template)))
        {
            return Task.FromResult<string?>(Loc.T("main.kindTemplateCantDelete"));
        }
        return RunFolderOperationAsync(async () =>
        {
            // The editor is closed before the file goes away, so an open template is never left
            // pointing at a deleted file.
            await Editor.CloseAsync();
            await _templateService.DeleteTemplateAsync(PathOf(template));
            await RebuildTreeAsync();
        });
    }

    /// <summary>
    /// Whether the selection can receive a new note: a notes folder that is
    /// neither the projects root nor a project, and in the vault only while
    /// the vault is unlocked.
    /// </summary>
    public bool CanCreateNote => SelectedNode is { IsNotesNode: true } &&
                                 SelectedNode.Kind != NodeKind.ProjectsRoot &&
                                 !SelectedNode.IsProject &&
                                 (!IsVaultView || _vault.IsUnlocked);

    /// <summary>Where a new note would land, or null when none can be created here.</summary>
    public FolderDestination? SelectedNoteDestination =>
        CanCreateNote
            ? FolderDestination.Of(IsVaultView ? NoteArea.Vault : IsProjectsView ? NoteArea.Projects : NoteArea.Snippets, SelectedNode!.FolderPath)
            : null;

    /// <summary>
    /// The template choices behind new-note creation, in display order:
    /// the given choice without a template first, then every saved template.
    /// </summary>
    public async Task<IReadOnlyList<TemplateChoice>> GetTemplateChoicesAsync(string defaultChoiceName)
    {
        var templates = (await _templateService.ListAsync()).Templates;
        // The choice without a template always comes first, even when there are no saved
        // templates.
        var choices = new List<TemplateChoice> { new(defaultChoiceName, null) };
        choices.AddRange(templates.Select(t => new TemplateChoice(t.Name, t)));
        return choices;
    }

    public Task<string?> RenameNoteAsync(MainListItem note, string newTitle)
    {
        return RunFolderOperationAsync(async () =>
        {
            await Editor.CloseAsync();
            var moved = IsVaultItem(note)
                ? await _vaultNoteService.RenameAsync(PathOf(note), newTitle)
                : await PlainNoteServiceFor(note).RenameAsync(PathOf(note), newTitle);
            // This uses the old key held in the item, so any share at the previous path is
            // stopped.
            StopSharingOfMoved(note);
            // The new key is stored before the rebuild, so the rebuilt list can select the renamed
            // note under its new path.
            _pendingSelectItemKey = NoteKey(moved);
            await RebuildTreeAsync();
        });
    }

    public Task<string?> DeleteNoteAsync(MainListItem note)
    {
        return RunFolderOperationAsync(async () =>
        {
            await Editor.CloseAsync();
            if (IsVaultItem(note))
            {
                await _vaultNoteService.DeleteAsync(PathOf(note));
            }
            else if (note.IsProject)
            {
                // Unlike the other branches, a project delete reloads the index, since a recycled
                // document leaves the project without going through the plain note service.
                await DeleteProjectDocumentAsync(note);
                StopSharingOfMoved(note);
                await _noteIndex.ReloadAsync();
            }
            else
            {
                await PlainNoteServiceFor(note).DeleteAsync(PathOf(note));
                StopSharingOfMoved(note);
            }
            await RebuildTreeAsync();
        });
    }

    public void ClearTrashed() => LastTrashed.Clear();

    /// <summary>
    /// Deleting a project document is either a recycle, when the bin is enabled for it,
    /// or a permanent removal that also takes its version history along.
    /// </summary>
    private async Task DeleteProjectDocumentAsync(MainListItem item)
    {
        var path = PathOf(item);
        if (await _projectBin.IsEnabledAsync(path))
        {
            LastTrashed.Add(await _projectBin.TrashAsync(path));
        }
        else
        {
            var document = await _projectRepository.LoadAsync(path);
            // A document that cannot be loaded, or carries no id, has no history to match, so only
            // the file is removed.
            string? documentId = document is null ? null : NoteId.Get(document);
            // The document goes first, then its history.
            await PlainNoteServiceFor(item).DeleteAsync(path);
            if (documentId is not null)
            {
                var folder = _projectHistory.ProjectFolderOf(path);
                if (folder is not null)
                {
                    await _projectHistory.DeleteVersionsOfAsync(folder, documentId);
                }
            }
        }
    }

    /// <summary>How many saved versions a permanent project delete among <paramref name="items"/> would take with it.</summary>
    public async Task<int> VersionsLostOnDeleteAsync(IReadOnlyList<MainListItem> items)
    {
        var lost = 0;
        foreach (var item in items.Where(i => i.IsProject))
        {
            var path = PathOf(item);
            // Recycled documents keep their history, so only permanent deletes count. The order of
            // checks follows DeleteProjectDocumentAsync, so the count matches what a delete would
            // remove.
            if (await _projectBin.IsEnabledAsync(path))
            {
                continue;
            }
            var folder = _projectHistory.ProjectFolderOf(path);
            if (folder is null)
            {
                continue;
            }
            var document = await _projectRepository.LoadAsync(path);
            string? documentId = document is null ? null : NoteId.Get(document);
            if (documentId is not null)
            {
                lost += (await _projectHistory.ListAsync(folder, documentId)).Count;
            }
        }
        return lost;
    }

    /// <summary>Loads the recycled documents of a project.</summary>
    private async Task LoadBinAsync(string project)
    {
        var items = await _projectBin.ListAsync(project);
        // The items and the project they belong to are stored together so the two always refer to
        // the same bin.
        _binItems = items;
        _binProject = project;
    }

    /// <summary>Loads the node's recycled documents and refreshes the list if the node is still selected once the load is done.</summary>
    private async Task ShowBinAsync(FolderNodeViewModel node)
    {
        await LoadBinAsync(node.FolderPath);
        // The load is asynchronous, so the selection may have changed meanwhile; refreshing then
        // would show this bin under another node.
        if (ReferenceEquals(SelectedNode, node))
        {
            RefreshList(false);
        }
    }

    /// <summary>The recycled document's row, keyed with the bin prefix.</summary>
    private MainListItem ToBinListItem(BinItem item) => new(
        BinKeyPrefix + item.BinId,
        item.Title,
        item.DeletedAt is { } deletedAt ? Loc.F("bin.deletedAt", deletedAt.ToString("g", CultureInfo.CurrentCulture)) : string.Empty,
        string.Empty,
        null,
        item.Location);

    /// <summary>The bin items behind the given list entries.</summary>
    public IReadOnlyList<BinItem> BinItemsOf(IEnumerable<MainListItem> entries)
    {
        // Entries without the bin prefix are ignored. An id with no loaded bin item simply yields
        // nothing, so the result can be shorter than the input.
        var ids = entries.Where(e => e.Key.StartsWith(BinKeyPrefix, StringComparison.Ordinal))
            .Select(e => e.Key[BinKeyPrefix.Length..]).ToHashSet();
        return _binItems.Where(i => ids.Contains(i.BinId)).ToList();
    }

    /// <summary>Every recycled document currently loaded.</summary>
    public IReadOnlyList<BinItem> AllBinItems() => _binItems;

    /// <summary>The properties of one recycled document: its entry in the bin, and what is in it.</summary>
    public async Task<SelectionProperties?> BinItemPropertiesAsync(MainListItem entry)
    {
        // Anything other than exactly one match gives null.
        var item = BinItemsOf(new[] { entry }) is [{ } one] ? one : null;
        var note = item is null ? null : await _projectBin.ReadNoteAsync(item);
        return note is null ? null : SelectionProperties.ForBinItem(item!, note);
    }

    /// <summary>
    /// One recycled document's title and content together, for reopening it in the
    /// editor; content alone is not enough, since opening needs a title to open under.
    /// </summary>
    public async Task<(BinItem Item, string Content)?> ReadBinItemAsync(MainListItem entry)
    {
        var item = BinItemsOf(new[] { entry }) is [{ } one] ? one : null;
        var content = item is null ? null : await _projectBin.ReadContentAsync(item);
        return content is null ? null : (item!, content);
    }

    public Task<string?> RestoreBinItemsAsync(IReadOnlyList<BinItem> items) => RunFolderOperationAsync(async () =>
    {
        foreach (var item in items)
        {
            await _projectBin.RestoreAsync(item);
        }
        // Restoring puts documents back into project folders without going through the index, so
        // the index is reloaded before the tree is rebuilt.
        await ReloadAfterMoveAsync();
    });

    public Task<string?> DeleteBinItemsAsync(IReadOnlyList<BinItem> items) => RunFolderOperationAsync(async () =>
    {
        foreach (var item in items)
        {
            await _projectBin.DeletePermanentlyAsync(item);
        }
        await RebuildTreeAsync();
    });

    /// <summary>Moves a note into another folder of its own tree; a project document's version history follows it.</summary>
    public Task<string?> MoveNoteAsync(MainListItem note, FolderNodeViewModel target)
    {
        return RunFolderOperationAsync(async () =>
        {
            await Editor.CloseAsync();
            var oldPath = PathOf(note);
            var file = await PlainNoteServiceFor(note).MoveAsync(oldPath, target.FolderPath);
            // The file path comes from the service's result rather than being built from the
            // target, so any renaming the move did is followed. For notes outside projects this
            // call does nothing.
            await FollowHistoryAsync(note.IsProject, oldPath, file.RelativePath);
            StopSharingOfMoved(note);
            await RebuildTreeAsync();
        });
    }

    /// <summary>Keeps a project document's version history with a file that has just moved, renamed or been restored under a new path.</summary>
    private async Task FollowHistoryAsync(bool inProjects, string oldPath, string newPath)
    {
        if (inProjects)
        {
            await _projectHistory.TransferAfterMoveAsync(oldPath, newPath);
        }
    }

    /// <summary>How many saved versions would no longer match a project document if it moved here.</summary>
    public async Task<int> VersionsLostOnMoveAsync(IEnumerable<MainListItem> notes, string targetFolderPath)
    {
        var lost = 0;
        foreach (var note in notes.Where(n => n.IsProject))
        {
            lost += await _projectHistory.VersionsLostOnMoveAsync(PathOf(note), targetFolderPath);
        }
        return lost;
    }

    /// <summary>Same, for a whole project folder being moved.</summary>
    public Task<int> VersionsLostOnFolderMoveAsync(FolderNodeViewModel folder, string targetFolderPath)
    {
        // Folders outside the projects tree have no version history, so they lose nothing.
        return folder.IsProjectsNode
            ? _projectHistory.VersionsLostOnMoveAsync(folder.FolderPath, targetFolderPath)
            : Task.FromResult(0);
    }

    /// <summary>True when importing into this folder would actually run.</summary>
    public static bool CanImportInto(FolderNodeViewModel target) =>
        target.IsNotesNode && !target.IsVaultNode && target.Kind != NodeKind.ProjectsRoot;

    public static bool IsImportable(string path) =>
        ImportExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Imports external files into a notes folder. A supported text file becomes
    /// one note, keeping its content verbatim; any other file, one larger than the
    /// import limit or one that cannot be read is skipped and named in the
    /// returned message.
    /// </summary>
    public Task<string?> ImportFilesAsync(IEnumerable<string> paths, FolderNodeViewModel target)
    {
        // These are captured before the deferred operation runs, so the import uses the target
        // folder and service as they were at the call.
        var folder = target.FolderPath;
        var service = target.IsProjectsNode ? _projectNoteService : _noteService;
        var skipped = new List<string>();
        var files = paths.ToList();
        return RunFolderOperationAsync(async () =>
        {
            await Editor.CloseAsync();
            Note? last = null;
            foreach (var path in files)
            {
                try
                {
                    // Both checks share one skip path. A file that vanishes before its length is
                    // read throws FileNotFoundException, an IOException, and is skipped by the
                    // catch below.
                    if (!IsImportable(path) || new FileInfo(path).Length > MaxImportBytes)
                    {
                        skipped.Add(Path.GetFileName(path));
                        continue;
                    }
                    var content = await File.ReadAllTextAsync(path);
                    // Only the last created note is kept, so after a multi-file import the
                    // selection lands on the final imported note.
                    last = await service.CreateAsync(folder, Path.GetFileNameWithoutExtension(path), null, content);
                }
                catch (IOException)
                {
                    skipped.Add(Path.GetFileName(path));
                }
                catch (UnauthorizedAccessException)
                {
                    skipped.Add(Path.GetFileName(path));
                }
            }
            if (last is not null)
            {
                _pendingSelectItemKey = NoteKey(last);
            }
            await RebuildTreeAsync();
            if (skipped.Count > 0)
            {
                // This throws only after the imported notes are created and the tree is rebuilt,
                // so a partial import is kept; RunFolderOperationAsync turns the exception into
                // the returned message.
                throw new InvalidOperationException(Loc.F("main.importSkipped", string.Join(", ", skipped)));
            }
        });
    }

    /// <summary>Moves a note to any folder of its own area; the return value is the error message, or null.</summary>
    public Task<string?> MoveNoteToFolderAsync(MainListItem note, string folderPath)
    {
        return RunFolderOperationAsync(async () =>
        {
            await Editor.CloseAsync();
            if (IsVaultItem(note))
            {
                await _vaultNoteService.MoveAsync(PathOf(note), folderPath);
            }
            else
            {
                var oldPath = PathOf(note);
                var file = await PlainNoteServiceFor(note).MoveAsync(oldPath, folderPath);
                await FollowHistoryAsync(note.IsProject, oldPath, file.RelativePath);
                StopSharingOfMoved(note);
            }
            await RebuildTreeAsync();
        });
    }

    public bool IsVaultUnlocked => _vault.IsUnlocked;

    public bool IsVaultSetUp => _vault.IsSetUp;

    /// <summary>All folders of one part of the tree, relative to its root.</summary>
    public async Task<IReadOnlyList<string>> GetFolderPathsAsync(bool vault, bool projects = false) =>
        await (vault ? _vaultFolderService : projects ? _projectFolderService : _folderService).ListAsync();

    /// <summary>Moves a note from the normal tree into any vault folder.</summary>
    public Task<string?> MoveNoteToVaultAsync(MainListItem note, string vaultFolder)
    {
        return RunFolderOperationAsync(async () =>
        {
            await Editor.CloseAsync();
            await _noteMover.MoveToVaultAsync(PathOf(note), vaultFolder);
            StopSharingOfMoved(note);
            await RebuildTreeAsync();
        });
    }

    /// <summary>Moves a vault note back out into the normal notes folder.</summary>
    public Task<string?> MoveNoteToNotesAsync(MainListItem note, string notesFolder)
    {
        return RunFolderOperationAsync(async () =>
        {
            await Editor.CloseAsync();
            // No sharing cleanup here: the note came from the vault, and vault notes are never
            // shared.
            await _noteMover.MoveToNotesAsync(PathOf(note), notesFolder);
            await RebuildTreeAsync();
        });
    }

    /// <summary>Folder part of a note item's path, for the move dialog.</summary>
    public static string FolderOf(MainListItem note) => ParentOf(PathOf(note));

    /// <summary>True when the item is a normal or project note and the target is a different folder of its own tree.</summary>
    public static bool CanMoveNote(MainListItem note, FolderNodeViewModel target) =>
        ((note.Key.StartsWith("n:", StringComparison.Ordinal) && target.IsNotesNode && !target.IsVaultNode && !target.IsProjectsNode)
         || (IsProjectItem(note) && target.Kind == NodeKind.ProjectsFolder))
        && !ParentOf(PathOf(note)).Equals(target.FolderPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>The template file a folder currently declares itself.</summary>
    public Task<string?> GetOwnTemplateFileAsync(FolderNodeViewModel folder) =>
        _templateAssignments.GetOwnAsync(AreaOf(folder), folder.FolderPath);

    /// <summary>
    /// Declares which template a folder and its subfolders get, or none at all
    /// when <paramref name="templateFileName"/> is empty.
    /// </summary>
    public Task<string?> SetFolderTemplateAsync(FolderNodeViewModel folder, string templateFileName) =>
        RunFolderOperationAsync(() => _templateAssignments.SetAsync(AreaOf(folder), folder.FolderPath, templateFileName));

    private static bool IsVaultItem(MainListItem item) => item.Key.StartsWith("v:", StringComparison.Ordinal);

    private static bool IsProjectItem(MainListItem item) => item.Key.StartsWith("p:", StringComparison.Ordinal);

    private static bool IsNoteKey(string key) => key.StartsWith("n:", StringComparison.Ordinal)
                                                 || key.StartsWith("p:", StringComparison.Ordinal)
                                                 || key.StartsWith("v:", StringComparison.Ordinal);

    /// <summary>Title line shown in the list; first line of the content.</summary>
    private static string FirstLine(string content) => MarkdownPlainText.FirstLine(content, 120);

    /// <summary>Stable key of a note, used to find the row again after a rebuild.</summary>
    private static string NoteKey(Note note) =>
        (note.IsVault ? "v:" : note.IsProject ? "p:" : "n:") + note.RelativePath;

    /// <summary>
    /// Every key carries a two-character area prefix ("n:", "p:" or "v:"), so "p:Work/Plan.md"
    /// gives "Work/Plan.md".
    /// </summary>
    private static string PathOf(MainListItem note) => note.Key[2..]; // strip the two-character key prefix

    /// <summary>
    /// Network sharing is re-established by note path, and a moved or deleted note
    /// must leave no share behind at the old path.
    /// Vault notes are never shared, so vault operations need no cleanup.
    /// </summary>
    private void StopSharingOfMoved(MainListItem note)
    {
        if (!IsVaultItem(note))
        {
            _sharing.StopSharing(PathOf(note), NoteKeyAreas.ShareArea(note.Key));
        }
    }

    private void StopSharingOfMoved(FolderNodeViewModel folder)
    {
        if (!folder.IsVaultNode)
        {
            _sharing.StopSharingUnderFolder(folder.FolderPath,
                folder.IsProjectsNode ? NoteArea.Projects : NoteArea.Snippets);
        }
    }

    /// <summary>
    /// Notes directly inside the folder, counted from the index and leaving closed
    /// project documents out; a root or Kind folder also counts what lies below it.
    /// </summary>
    private int CountActiveNotesIn(FolderNodeViewModel folder) => _noteIndex.Notes.Count(n =>
        n.Note.IsVault == folder.IsVaultNode
        && n.Note.IsProject == folder.IsProjectsNode
        && (folder.FolderPath.Length == 0
            || (folder.IsKindFolder
                ? IsSameOrInside(n.Note.FolderPath, folder.FolderPath)
                : string.Equals(n.Note.FolderPath, folder.FolderPath, StringComparison.OrdinalIgnoreCase)))
        && (!n.Note.IsProject || !NoteStatus.IsClosed(n.Note)));

    /// <summary>Notes in the folder and all its subfolders, counted from the index.</summary>
    public int CountNotesIn(FolderNodeViewModel folder) => _noteIndex.Notes.Count(n =>
        n.Note.IsVault == folder.IsVaultNode
        && n.Note.IsProject == folder.IsProjectsNode
        && IsSameOrInside(n.Note.FolderPath, folder.FolderPath));

    /// <summary>True when the folder can be moved and the target is a different folder of its own tree.</summary>
    public static bool CanMove(FolderNodeViewModel folder, FolderNodeViewModel target) =>
        folder.CanMove && target.IsNotesNode
        && folder.IsVaultNode == target.IsVaultNode
        && folder.IsProjectsNode == target.IsProjectsNode
        && !ParentOf(folder.FolderPath).Equals(target.FolderPath, StringComparison.OrdinalIgnoreCase)
        && !IsSameOrInside(target.FolderPath, folder.FolderPath);

    /// <summary>
    /// Every note and folder action runs through here, so a failure always comes back as a
    /// user-facing message and never as an exception; null means success. The order of the catch
    /// clauses matters: FileNotFoundException and DirectoryNotFoundException derive from
    /// IOException and must come before the general IO clause, or they would get the generic
    /// "action failed" text.
    /// </summary>
    private async Task<string?> RunFolderOperationAsync(Func<Task> operation)
    {
        try
        {
            await operation();
            return null;
        }
        catch (InvalidVaultPasswordException)
        {
            return Loc.T("vault.wrongPassword");
        }
        catch (VaultLockedException)
        {
            return Loc.T("vault.lockedShort");
        }
        catch (VaultNotSetUpException)
        {
            return Loc.T("vault.notSetUp");
        }
        catch (CorruptVaultFileException ex)
        {
            return Loc.F("main.vaultDataDamaged", ex.Message);
        }
        catch (ArgumentException)
        {
            // ArgumentException is reported as an invalid name, so any ArgumentException thrown
            // inside an operation shows this message, whatever its cause.
            return Loc.T("main.invalidName");
        }
        catch (InvalidOperationException ex)
        {
            // The message is passed through as it stands, which is how ImportFilesAsync reports
            // its skipped files after the import has otherwise finished.
            return ex.Message;
        }
        catch (NoteConflictException)
        {
            return Loc.T("main.noteChangedExternally");
        }
        catch (FileNotFoundException)
        {
            return Loc.T("main.noteGone");
        }
        catch (DirectoryNotFoundException)
        {
            return Loc.T("main.folderGone");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Loc.F("main.actionFailed", ex.Message);
        }
    }

    private async Task ReloadAfterMoveAsync()
    {
        await _noteIndex.ReloadAsync();
        await RebuildTreeAsync();
    }

    private static string NodeKey(bool vault, string path, bool project = false)
    {
        var (root, folderKind) = vault ? (NodeKind.VaultRoot, NodeKind.VaultFolder)
            : project ? (NodeKind.ProjectsRoot, NodeKind.ProjectsFolder)
            : (NodeKind.NotesRoot, NodeKind.NotesFolder);
        // Roots get an empty path after the colon: the notes root is "NotesRoot:" and a subfolder
        // is "NotesFolder:a/b".
        return path.Length == 0 ? $"{root}:" : $"{folderKind}:{path}";
    }

    /// <summary>Keys of every node above the path, root first, so they load before their child can expand.</summary>
    private static IEnumerable<string> AncestorKeys(string key)
    {
        // The area is read from the NodeKind name at the start of the key, so the prefixes here
        // depend on the enum names, such as VaultRoot and ProjectsFolder.
        var vault = key.StartsWith("Vault", StringComparison.Ordinal);
        var project = key.StartsWith("Projects", StringComparison.Ordinal);
        yield return NodeKey(vault, string.Empty, project);
        // For the key "NotesFolder:a/b/c" this yields "NotesRoot:", "NotesFolder:a" and
        // "NotesFolder:a/b"; the node itself is never included.
        var path = key[(key.IndexOf(':') + 1)..];
        var slash = path.IndexOf('/');
        while (slash >= 0)
        {
            yield return NodeKey(vault, path[..slash], project);
            slash = path.IndexOf('/', slash + 1);
        }
    }

    private static string Join(string parent, string name) => parent.Length == 0 ? name : $"{parent}/{name}";

    private static string ParentOf(string path)
    {
        var slash = path.LastIndexOf('/');
        // A top-level path has no slash and its parent is the root, the empty string.
        return slash < 0 ? string.Empty : path[..slash];
    }

    private static bool IsSameOrInside(string path, string folder) =>
        folder.Length == 0
        || path.Equals(folder, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps the fixed rows expanded, remembers which smart groups the user
    /// collapsed and follows the selected node.
    /// </summary>
    private void OnNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Setting IsExpanded back to true raises this handler again, but it then finds the row
        // expanded and stops there.
        if (e.PropertyName == nameof(FolderNodeViewModel.IsExpanded) && sender is FolderNodeViewModel clipboardNode
            && clipboardNode.Kind == NodeKind.ClipboardRoot && !clipboardNode.IsExpanded)
        {
            // The clipboard root always stays expanded.
            clipboardNode.IsExpanded = true;
        }
        if (e.PropertyName == nameof(FolderNodeViewModel.IsExpanded) && sender is FolderNodeViewModel focusNode
            && focusNode.IsMcpFocus && focusNode.InFocusTree && !focusNode.IsExpanded)
        {
            // The assistant's Focus row in the focus tree always stays expanded.
            focusNode.IsExpanded = true;
        }
        // Changes made while the tree is being rebuilt are ignored, so restoring expansion state
        // does not overwrite what the user chose to collapse.
        if (e.PropertyName == nameof(FolderNodeViewModel.IsExpanded) && !_isRebuilding
            && sender is FolderNodeViewModel groupNode && groupNode.Kind == NodeKind.SmartGroup)
        {
            if (!groupNode.IsExpanded)
            {
                _collapsedSmartGroups.Add(groupNode.Key);
            }
            else
            {
                _collapsedSmartGroups.Remove(groupNode.Key);
            }
        }
        // Only a node becoming selected updates SelectedNode; deselection events are ignored, so
        // the previous selection stays until another node takes over.
        if (e.PropertyName == nameof(FolderNodeViewModel.IsSelected)
            && sender is FolderNodeViewModel node && node.IsSelected)
        {
            SelectedNode = node;
        }
    }
}
