using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Search;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Markdown.Editing;
using Zaltavik.Core.Models;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Storage;
using Zaltavik.Core.Vault;

namespace Zaltavik.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
	// ── MCP project focus: locate / scope (VS Code's "Show Active File / Subfolder") ─────
	public void LocateFocus()
	{
		var all = FolderTreeBuilder.Walk(Roots.Where(r => r.InFocusTree)).ToList();
		var root = all.FirstOrDefault(n => n.IsMcpFocus);
		if (root is null)
			return;

		var path = _projectFocus.ScopeFullPath;
		// A scope that points at a note file is cut back to its folder, so "a/b/n.md" becomes
		// "a/b". A note at the top level has no slash, so LastIndexOf gives -1, Math.Max makes it
		// 0, and the path becomes empty, which falls back to the focus root.
		if (path.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
			path = path[..Math.Max(path.LastIndexOf('/'), 0)];

		// A scope folder that no longer exists in the tree falls back to the focus root instead of
		// leaving nothing selected.
		var target = path.Length > 0
			? all.FirstOrDefault(n => n.FolderPath.Equals(path, StringComparison.OrdinalIgnoreCase)) ?? root
			: root;

		// Expands the root and every ancestor of the target. The "/" suffix stops "a/b" from
		// counting as an ancestor of "a/bc". The target itself stays collapsed unless it is the
		// root.
		foreach (var n in all.Where(n => n == root || target.FolderPath.StartsWith(n.FolderPath + "/", StringComparison.OrdinalIgnoreCase)))
			n.IsExpanded = true;

		// Stored first, so that switching sections below can restore this node when the tree is
		// rebuilt.
		_lastNodeKey[MainSection.Projects] = target.Key;
		if (SelectedSection == MainSection.Projects)
			SelectItemIn(target, null);
		else
			SelectedSection = MainSection.Projects; // the tree observer picks it up when it rebuilds
	}

	/// <summary>Full path of the scope — for ancestor checks that reach outside the focus.</summary>
	public string ProjectFocusScope => _projectFocus.ScopeFullPath;

	/// <summary>The scope shown in the breadcrumb, with the kind label for its first segment. Empty if there is no scope.</summary>
	public string ProjectFocusScopeText
	{
		get
		{
			var scope = _projectFocus.Scope;
			// Drops the ".md" extension, so a note scope reads as its name in the breadcrumb.
			if (scope.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
				scope = scope[..^3];

			var segments = scope.Split('/', StringSplitOptions.RemoveEmptyEntries);
			if (segments.Length > 0)
			{
				// The first scope segment is a kind folder directly under the focused project, so
				// only that segment gets a kind label.
				var project = ProjectFocus + "/" + segments[0];
				if (FolderTreeBuilder.DocumentKindOf(_projectInfos, project) is { } kind)
					segments[0] = FolderTreeBuilder.KindLabel(_projectInfos, project, kind, segments[0]);
			}

			return string.Join(" › ", segments);
		}
	}

	/// <summary>Whether a scope is actively selected (hide the button when empty).</summary>
	public bool HasProjectFocusScope => ProjectFocusScopeText.Length > 0;

	public Task<string> SetProjectScopeAsync(string fullPath) => RunFolderOperationAsync(async () =>
	{
		await _projectFocus.SetScopeAsync(fullPath);
		await RebuildTreeAsync();
	});

	public Task<string> SetProjectFocusAsync(FolderNodeViewModel project) => RunFolderOperationAsync(async () =>
	{
		// A node that is not a project clears the focus, because null is passed.
		await _projectFocus.SetAsync(project?.IsProject == true ? project.FolderPath : null);
		if (project is { IsProject: true })
			_pendingSelectKey = NodeKey(false, project.FolderPath, true);
		await RebuildTreeAsync();
	});

	private string VaultGuard(FolderNodeViewModel node) =>
		node.IsVaultNode && !_vault.IsUnlocked ? Loc.T("vault.lockedShort") : null;

	/// <summary>Topic suggestions: subfolders of the project's other kind folders, set against the destination's own subfolders.</summary>
	public IReadOnlyList<string> ExistingTopicsFor(FolderNodeViewModel folder)
	{
		// Segment 0 is the project, and segment 1, when present, is the kind folder the
		// destination sits in.
		var relative = folder.FolderPath.Split('/');
		var project = FindProjectNode(Roots, relative[0]);
		if (project is null)
			return Array.Empty<string>();

		// For "P/docs/x" this is "P/docs". That kind folder is left out so its own subfolders are
		// not suggested back to it. A path with a single segment has no own kind, and all kind
		// folders count.
		var ownKind = relative.Length > 1 ? relative[0] + "/" + relative[1] : null;
		return Zaltavik.Core.Models.TopicSuggestions.Missing(
			project.Children
				.Where(k => k.IsKindFolder && k.FolderPath != ownKind)
				.SelectMany(k => k.Children)
				.Where(c => c.Kind == NodeKind.ProjectsFolder)
				.Select(c => c.Header),
			folder.Children.Where(c => c.Kind == NodeKind.ProjectsFolder)
				.Select(c => c.Header));
	}

	/// <summary>Finds the project node, descending only into projects roots.</summary>
	private static FolderNodeViewModel FindProjectNode(IEnumerable<FolderNodeViewModel> nodes, string projectPath)
	{
		foreach (var node in nodes)
		{
			// Only project folders match. Folders inside projects are never searched, because only
			// projects roots are descended into below.
			if (node.IsProject && node.Kind == NodeKind.ProjectsFolder && node.FolderPath == projectPath)
				return node;

			if (node.IsProjectsRoot && FindProjectNode(node.Children, projectPath) is { } found)
				return found;
		}

		return null;
	}

	public Task<string> CreateFolderAsync(FolderNodeViewModel parent, string name, string description = "", ProjectInfo kinds = null) =>
		VaultGuard(parent) is { } guard ? Task.FromResult(guard) : RunFolderOperationAsync(async () =>
	{
		var path = Join(parent.FolderPath, name.Trim());
		await FolderServiceFor(parent).CreateAsync(path);

		// A description is stored only when the new folder is a project, that is, a direct child
		// of a projects root. A blank description stores nothing.
		if (parent.IsProjectsRoot &&
			description.Trim().Length > 0)
		{
			await _projectInfo.SetAsync(path, new ProjectInfo(path, description));
		}

		// The recycle-bin and history choices, then the kind changes, use the same path as the
		// properties dialog.
		if (parent.IsProjectsRoot && kinds is not null)
		{
			await _projectInfo.SetFeaturesAsync(path, kinds.RecycleBinEnabled, kinds.HistoryEnabled);
			await ApplyKindsAsync(path, kinds);
		}

		// Selects the new folder once the tree has been rebuilt.
		_pendingSelectKey = NodeKey(parent.IsVaultNode, path, parent.IsProjectsNode);
		await RebuildTreeAsync();
	});

	// ── Project management (Projects root context menu) ──────────

	public Task<bool> IsHistoryEnabledAsync(string relativePath) =>
		_projectHistory.IsEnabledAsync(relativePath);

	public Task<ProjectInfo> GetProjectInfoAsync(FolderNodeViewModel project) =>
		_projectInfo.GetAsync(project.FolderPath);

	/// <summary>Past versions of the note, skipping a first one identical to the current state.</summary>
	public async Task<IReadOnlyList<(HistoryVersion Version, string Content)>> LoadHistoryAsync(string relativePath)
	{
		var note = await _projectRepository.LoadAsync(relativePath);
		var projectFolder = _projectHistory.ProjectFolderOf(relativePath);
		// A note that is missing, has no id, or is not inside a project has no history, so the
		// result is empty.
		if (note is null || NoteId.Get(note) is not { } id || projectFolder is null)
			return Array.Empty<(HistoryVersion, string)>();

		var result = new List<(HistoryVersion, string)>();
		foreach (var version in await _projectHistory.ListAsync(projectFolder, id))
		{
			var content = (await _projectHistory.ReadAsync(version)).Content;

			// The first entry may equal the current note exactly — skip it.
			if (result.Count == 0 &&
				version.Updated == note.Updated &&
				content == note.Content)
			{
				continue;
			}

			result.Add((version, content));
		}

		return result;
	}

	/// <summary>Restores the note to the given version; returns the error message or null.</summary>
	public async Task<string> RestoreVersionAsync(string relativePath, HistoryVersion version)
	{
		try
		{
			// Closes the editor before restoring, so the open tab's state is not written over the
			// restored content afterwards.
			await Editor.CloseAsync();

			await _projectHistory.RestoreAsync(_projectRepository, relativePath, version);
			// Reselects the restored note after the reload.
			_pendingSelectItemKey = "p:" + relativePath;
			await ReloadAfterMoveAsync();
			return null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NoteFormatException)
		{
			return ex.Message;
		}
	}

	public ProjectContents ProjectContentsOf(FolderNodeViewModel project) => _projectInfo.CountContents(project.FolderPath);

	public int BinItemCount(FolderNodeViewModel project) => _projectBin.Count(project.FolderPath);

	/// <summary>Snapshot count for this project — for user awareness before deleting history.</summary>
	public int HistoryVersionCount(FolderNodeViewModel project) => _projectInfo.CountHistoryVersions(project.FolderPath);

	/// <summary>Updates the project's description and its kind settings. Disabling a kind with content requires <paramref name="deleteHistory"/> / <paramref name="emptyBin"/> (confirmed UI-side); otherwise nothing.</summary>
	public async Task<string> UpdateProjectAsync(
		FolderNodeViewModel project, ProjectInfo info,
		bool deleteHistory = false, bool emptyBin = false)
	{
		var name = info.Name.Trim();
		if (!project.IsProject || name.Length == 0)
			return null;

		// The rename runs first. If it fails, its error is returned and none of the properties are
		// saved. On success the later steps use the new name.
		if (!name.Equals(project.FolderPath, StringComparison.Ordinal) &&
			await RenameFolderAsync(project, name) is { } renameError)
		{
			return renameError;
		}

		return await RunFolderOperationAsync(async () =>
		{
			await _projectInfo.SetAsync(name, info with { Name = name });
			await _projectInfo.SetFeaturesAsync(name, info.RecycleBinEnabled, info.HistoryEnabled);
			// History is deleted only when the caller confirmed it and the feature is also being
			// turned off.
			if (deleteHistory && !info.HistoryEnabled)
				await _projectInfo.DeleteHistoryAsync(name);

			if (emptyBin && !info.RecycleBinEnabled)
				await _projectBin.EmptyAsync(name);

			// Compares the desired kinds against the stored state, so it runs after the info and
			// features above are saved.
			await ApplyKindsAsync(name, info);

			await RebuildTreeAsync(); // pick up display order / kind folder changes
		});
	}

	/// <summary>Whether the dialog's editable properties differ between the two states.</summary>
	public static bool ProjectPropertiesChanged(ProjectInfo current, ProjectInfo edited) =>
		current.Name != edited.Name ||
		current.Description != edited.Description ||
		current.RecycleBinEnabled != edited.RecycleBinEnabled ||
		current.HistoryEnabled != edited.HistoryEnabled ||
		DocumentKinds.Ordered.Any(k => (ProjectKinds.EnabledFolder(current, k) is null) != (ProjectKinds.EnabledFolder(edited, k) is null)) ||
		!ProjectKinds.InOrder(current).SequenceEqual(ProjectKinds.InOrder(edited));

	private async Task ApplyKindsAsync(string project, ProjectInfo desired)
	{
		// Reads the stored state so that only kinds whose enabled state actually differs are
		// enabled or disabled. The order is then applied to every kind.
		var current = await _projectInfo.GetAsync(project);

		foreach (var kind in DocumentKinds.Ordered)
		{
			var wantEnabled = ProjectKinds.EnabledFolder(desired, kind) is not null;
			var isEnabled = ProjectKinds.EnabledFolder(current, kind) is not null;
			if (wantEnabled && !isEnabled)
				await _projectKinds.EnableAsync(project, kind);
			else if (!wantEnabled && isEnabled)
				await _projectKinds.DisableAsync(project, kind);
		}

		await _projectKinds.SetOrderAsync(project, ProjectKinds.InOrder(desired));
	}

	// ── Folder operations (invoked from the folder context menu; parents always come from the node) ──────

	public Task<string> RenameFolderAsync(FolderNodeViewModel folder, string newName) =>
		VaultGuard(folder) is { } guard ? Task.FromResult(guard) : RunFolderOperationAsync(async () =>
	{
		await Editor.CloseAsync();
		// The rename service returns the actual new path. Selection and focus use that path
		// instead of the name that was typed in.
		var newPath = await FolderServiceFor(folder).RenameAsync(folder.FolderPath, newName);
		StopSharingOfMoved(folder);
		if (folder.IsProjectsNode)
			await _projectFocus.RenamedAsync(folder.FolderPath, newPath);

		_pendingSelectKey = NodeKey(folder.IsVaultNode, newPath, folder.IsProjectsNode);

		await ReloadAfterMoveAsync();
	});

	public Task<string> MoveFolderAsync(
		FolderNodeViewModel folder, FolderNodeViewModel newParent) =>
		VaultGuard(folder) is { } guard ? Task.FromResult(guard) : RunFolderOperationAsync(async () =>
	{
		await Editor.CloseAsync();
		var newPath = await FolderServiceFor(folder).MoveAsync(folder.FolderPath, newParent.FolderPath);
		// Old paths are still needed here, and folder.FolderPath still holds the old path at this
		// point.
		await FollowHistoryAsync(folder.IsProjectsNode, folder.FolderPath, newPath);
		StopSharingOfMoved(folder);
		await FollowProjectMoveAsync(folder, newPath);
		_pendingSelectKey = NodeKey(folder.IsVaultNode, newPath, folder.IsProjectsNode);

		await ReloadAfterMoveAsync();
	});

	public Task<string> MoveFolderToPathAsync(FolderNodeViewModel folder, string parentPath) =>
		VaultGuard(folder) is { } guard ? Task.FromResult(guard) : RunFolderOperationAsync(async () =>
		{
			await Editor.CloseAsync();
			var newPath = await FolderServiceFor(folder).MoveAsync(folder.FolderPath, parentPath);
			await FollowHistoryAsync(folder.IsProjectsNode, folder.FolderPath, newPath);
			StopSharingOfMoved(folder);
			await FollowProjectMoveAsync(folder, newPath);
			_pendingSelectKey = NodeKey(folder.IsVaultNode, newPath, folder.IsProjectsNode);

			await ReloadAfterMoveAsync();
		});

	private async Task FollowProjectMoveAsync(FolderNodeViewModel folder, string newPath)
	{
		if (folder.IsProjectsNode)
			await _projectFocus.RenamedAsync(folder.FolderPath, newPath);
	}

	public bool AllowDragDrop { get; set; }

	public Task<string> DeleteFolderAsync(FolderNodeViewModel folder) =>
		VaultGuard(folder) is { } guard ? Task.FromResult(guard) : RunFolderOperationAsync(async () =>
		{
			await Editor.CloseAsync();

			// Inside a project, the folder's notes go to the bin first if it is enabled.
			if (folder.IsProjectsNode &&
				!folder.IsProject &&
				await _projectBin.IsEnabledAsync(folder.FolderPath + "/"))
			{
				LastTrashed.AddRange(await _projectBin.TrashFolderAsync(folder.FolderPath));
			}

			await FolderServiceFor(folder).DeleteAsync(folder.FolderPath, deleteContents: true);
			StopSharingOfMoved(folder);

			// Focus is updated last, after the folder is gone from disk.
			if (folder.IsProjectsNode)
				await _projectFocus.DeletedAsync(folder.FolderPath);

			await ReloadAfterMoveAsync();
		});

	// ── Clipboard (card specification: includes pin toggle, copy, and delete) ──────

	public bool IsClipboardView => SelectedNode?.Kind is NodeKind.ClipboardRoot or NodeKind.SmartGroup or NodeKind.SmartFolder;

	/// <summary>Full text for copying — clipboard items directly, notes from the index.</summary>
	public string GetCopyText(MainListItem item)
	{
		if (item.Clipboard is not null)
			return item.Text;

		var vault = IsVaultItem(item);
		var project = IsProjectItem(item);
		// Keys that are not clipboard, vault, project or "n:" note keys have no copy text.
		if (!vault && !project && !item.Key.StartsWith("n:", StringComparison.Ordinal))
			return null;

		var indexed = _noteIndex.Notes.FirstOrDefault(n =>
			n.Note.IsVault == vault && n.Note.IsProject == project && string.Equals(n.Note.RelativePath, PathOf(item), StringComparison.OrdinalIgnoreCase));
		return indexed is not null ? NoteCopyText.Get(indexed.Note) : null;
	}

	public static bool NeedsProtectedCopy(MainListItem item) => IsVaultItem(item);

	/// <summary>Toggles the pin of a clipboard item.</summary>
	public Task<string> TogglePinAsync(MainListItem item) => RunFolderOperationAsync(async () =>
	{
		if (item.Clipboard is { } clip)
			await _pinService.TogglePinAsync(clip);
	});

	/// <summary>Toggles the note's favorite mark.</summary>
	public Task<string> ToggleFlagAsync(MainListItem item) => RunFolderOperationAsync(async () =>
	{
		if (!IsNoteKey(item.Key))
			return;

		// The item is read only after the editor has closed, so the toggle is based on the saved
		// state.
		await Editor.CloseAsync(); // the favorite bar belongs to the note — if it's open, save unsaved edits first, or they'd be overwritten by the stale tab state afterwards
		var set = !item.IsFlagged;
		var note = IsVaultItem(item)
			? await _vaultNoteService.SetFlaggedAsync(PathOf(item), set)
			: await PlainNoteServiceFor(item).SetFlaggedAsync(PathOf(item), set);

		_pendingSelectItemKey = NoteKey(note);
		await RebuildTreeAsync();
	});

	/// <summary>Adds or removes a tag on a note; vault notes are left out.</summary>
	public Task<string> SetMcpTagAsync(MainListItem item, string tag, bool present) => RunFolderOperationAsync(async () =>
	{
		if (!IsNoteKey(item.Key) || IsVaultItem(item))
			return;

		await Editor.CloseAsync();
		var note = await PlainNoteServiceFor(item).SetTagAsync(PathOf(item), tag, present);
		_pendingSelectItemKey = NoteKey(note);
		await RebuildTreeAsync();
	});

	/// <summary>Favorite bar (header ☆) — removes the mark from the given note. If it is the open tab, its edits are saved first so the write stacks on top of them.</summary>
	public Task<string> UnflagAsync(Note note) => RunFolderOperationAsync(async () =>
	{
		if (note.RelativePath is not { } path)
			return;

		var isOpen = Editor.OpenNote?.RelativePath == path && Editor.OpenNote.IsVault == note.IsVault;
		// If the note is open it stays selected. Otherwise the current selection is kept.
		var keep = isOpen ? NoteKey(note) : SelectedItem?.Key;

		if (isOpen)
			await Editor.CloseAsync(); // persists the open tab, so the subsequent write stacks on top of it
		if (note.IsVault)
			await _vaultNoteService.SetFlaggedAsync(path, false);
		else
			await (note.IsProject ? _projectNoteService : _noteService).SetFlaggedAsync(path, false);

		_pendingSelectItemKey = keep;
		await RebuildTreeAsync();
	});

	public Task<string> SetStatusAsync(
		MainListItem item, DocumentStatus status, HandOff handOff = null) =>
		RunFolderOperationAsync(async () =>
		{
			if (!IsProjectItem(item) || !IsNoteKey(item.Key))
				return;

			await Editor.CloseAsync();
			// A hand-off is written only when its details are supplied. Otherwise Out is set
			// like any other status.
			var note = status == DocumentStatus.Out && handOff is not null
				? await _projectNoteService.HandOffAsync(PathOf(item), handOff)
				: await _projectNoteService.SetStatusAsync(PathOf(item), status);

			_pendingSelectItemKey = NoteKey(note);
			await RebuildTreeAsync();
		});

	public Task<string> RemoveClipboardItemAsync(MainListItem item) => RunFolderOperationAsync(async () =>
	{
		if (item.Clipboard is { } clip)
			await _pinService.RemoveAsync(clip);
	});

	public void ClearHistory() => _history.Clear();

	/// <summary>Opens the note a Markdown link points to; returns a message or null.</summary>
	public async Task<string> OpenLinkedNoteAsync(
		string href, Func<Task<bool>> unlockVault = null)
	{
		var candidates = NoteLinkResolver.Candidates(
			Editor.OpenPath, Editor.OpenArea, href);
		if (candidates.Count == 0)
			return null;

		// Prefer a candidate that exists in the index, so the vault's "locked" message doesn't hide an existing note.
		var link = candidates.FirstOrDefault(c => FindNote(c.Area == NoteArea.Vault, c.Path, c.Area == NoteArea.Projects) is not null) ?? candidates[0];
		var waitForVaultNotes = false;
		if (link.Area == NoteArea.Vault && !_vault.IsUnlocked)
		{
			if (unlockVault is null)
				return Loc.T("editor.linkVaultLocked");
			// A cancelled or failed unlock ends the navigation without a message.
			if (!await unlockVault())
				return null;
			// The index fills with vault notes only after the vault is unlocked, so the lookup
			// below has to wait for them.
			waitForVaultNotes = true;
		}

		var note = await FindNoteAsync(
			link.Area == NoteArea.Vault, link.Path, waitForVaultNotes,
			link.Area == NoteArea.Projects);
		if (note is null)
			return Loc.F("editor.linkNoteNotFound", link.Path);

		await ShowNoteAsync(note);
		return null;
	}

	private Note FindNote(bool vault, string path, bool project) =>
		_noteIndex.Notes.FirstOrDefault(n => n.Note.IsVault == vault && n.Note.IsProject == project &&
			string.Equals(n.Note.RelativePath, path, StringComparison.OrdinalIgnoreCase))?.Note;

	private async Task<Note> FindNoteAsync(
		bool vault, string path, bool waitForVaultNotes, bool project = false)
	{
		var note = FindNote(vault, path, project);
		// Polls up to 40 times at 100 ms, which is about 4 seconds, and only after an unlock.
		// Otherwise a single lookup is made.
		for (var attempt = 0; note is null && waitForVaultNotes && attempt < 40; attempt++)
		{
			await Task.Delay(100);
			note = FindNote(vault, path, project);
		}
		return note;
	}

	/// <summary>Navigates to the note in the tree and selects it.</summary>
	public Task ShowNoteAsync(Note note)
	{
		// If the note is hidden by the current progress filter, remove the filter before selecting.
		if (note.IsProject && StatusFilter.Length > 0)
		{
			// With the "not closed" filter a note is hidden when it is closed. With any other
			// filter it is hidden when its status key differs from the filter.
			var hidden = StatusFilter == NotClosedFilter ? NoteStatus.IsClosed(note)
				: NoteStatus.Key(NoteStatus.Get(note)) != StatusFilter;
			if (hidden)
				StatusFilter = string.Empty;
		}

		// Both keys are set before the rebuild, which selects the folder and then the note inside
		// it.
		_pendingSelectKey = NodeKey(note.IsVault, note.FolderPath, note.IsProject);
		_pendingSelectItemKey = NoteKey(note);
		return RebuildTreeAsync();
	}

	public bool IsTemplatesView => SelectedNode?.Kind == NodeKind.TemplatesRoot;

	// No new-note button in the clipboard and template areas, a locked vault, the projects root or on a project itself.
	public bool ShowNewNoteButton => !IsClipboardView && !IsTemplatesView &&
		!(IsVaultView && !_vault.IsUnlocked) &&
		SelectedNode?.Kind != NodeKind.ProjectsRoot &&
		SelectedNode?.IsProject != true;

	public bool IsProjectsView => SelectedNode?.IsProjectsNode ?? false;

	public Task<string> CreateTemplateAsync(string name) => RunFolderOperationAsync(async () =>
	{
		var relativePath = await _templateService.CreateTemplateAsync(name);
		_pendingSelectItemKey = "t:" + relativePath;
		await RebuildTreeAsync();
	});

	public Task<string> RenameTemplateAsync(MainListItem template, string newName) => RunFolderOperationAsync(async () =>
	{
		await Editor.CloseAsync();
		await _templateService.RenameTemplateAsync(PathOf(template), newName);
		// The old key is reused as the selection key, even though the template has been renamed.
		_pendingSelectItemKey = template.Key;
		await RebuildTreeAsync();
	});
}
