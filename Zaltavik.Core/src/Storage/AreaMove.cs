using System.IO;
using Zaltavik.Core.Markdown.Editing;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;

namespace Zaltavik.Core.Storage;

/// <summary>The result of moving a document between the private areas.</summary>
public sealed record AreaMoveResult(
	Note Moved,
	int LinksRewritten,
	IReadOnlyList<string> BrokenLinkedFrom);

/// <summary>
/// Moves documents between the private notes and the Projects area as a copy-then-delete:
/// the copy is written and verified before the original is deleted, and the moved note's
/// links are rewritten for its new location. Moving a folder moves its whole subtree along.
/// </summary>
public sealed class NoteAreaMover
{
	readonly INoteRepository _notes;
	readonly INoteRepository _projects;
	readonly INoteFolderService _noteFolders;
	readonly INoteFolderService _projectFolders;
	readonly NoteIndex _index;

	/// <summary>Creates a mover over the two areas, their folder services and the index.</summary>
	public NoteAreaMover(
		INoteRepository notes,
		INoteRepository projects,
		INoteFolderService noteFolders,
		INoteFolderService projectFolders,
		NoteIndex index)
	{
		_notes = notes;
		_projects = projects;
		_noteFolders = noteFolders;
		_projectFolders = projectFolders;
		_index = index;
	}

	/// <summary>Moves a private snippet note into the Projects area, into <paramref name="projectFolder"/>.</summary>
	public Task<AreaMoveResult> MoveToProjectsAsync(string notePath, string projectFolder, CancellationToken cancellationToken = default)
		=> MoveAsync(notePath, fromProject: false, projectFolder, cancellationToken);

	/// <summary>Moves a project document back into the private snippet notes, into <paramref name="notesFolder"/>.</summary>
	public Task<AreaMoveResult> MoveToSnippetsAsync(string projectPath, string notesFolder, CancellationToken cancellationToken = default)
		=> MoveAsync(projectPath, fromProject: true, notesFolder, cancellationToken);

	/// <summary>
	/// Moves a whole folder between the areas. The source folder ends up as
	/// <c>targetParent/&lt;folder name&gt;</c>; every document in the subtree is moved into the
	/// matching folder on the other side.
	/// Returns the new folder path, the links rewritten and the distinct documents whose
	/// links to the moved documents were left as they were.
	/// </summary>
	public async Task<(string Target, int LinksRewritten, IReadOnlyList<string> BrokenLinkedFrom)> MoveFolderAsync(
		string folderPath, bool fromProject, string targetParent, CancellationToken cancellationToken = default)
	{
		var source = AreaPathResolver.Normalize(folderPath);
		if (source.Length == 0) throw new ArgumentException("The top level cannot be moved.", nameof(folderPath));
		// A project is a top-level folder in the Projects area, so only folders nested inside a
		// project may leave it.
		if (fromProject && !source.Contains('/'))
			throw new InvalidOperationException("A project always stays in the Projects folder.");
		var sourceFolders = fromProject ? _projectFolders : _noteFolders;
		var targetFolders = fromProject ? _noteFolders : _projectFolders;
		var name = source[(source.LastIndexOf('/') + 1)..];
		var parent = AreaPathResolver.Normalize(targetParent);
		var target = parent.Length == 0 ? name : parent + "/" + name;
		// The check runs before anything is created or moved, so a name clash leaves both areas
		// untouched.
		if ((await targetFolders.ListAsync(cancellationToken)).Any(f => f.Equals(target, StringComparison.OrdinalIgnoreCase)))
			throw new IOException($"The folder '{target}' already exists in the other area.");
		// An empty subtree would not exist on the other side after the documents moved.
		var subtree = (await sourceFolders.ListAsync(cancellationToken)).Where(f =>
			f.Equals(source, StringComparison.OrdinalIgnoreCase) || f.StartsWith(source + "/", StringComparison.OrdinalIgnoreCase)).ToList();
		foreach (var folder in subtree)
			await targetFolders.EnsureAsync(target + folder[source.Length..], cancellationToken);
		// The document list is taken from the index up front, because every MoveAsync below
		// removes its original from the index while the loop runs.
		var documents = _index.Notes
			.Select(n => n.Note)
			.Where(n => !n.IsVault && n.IsProject == fromProject && n.RelativePath is not null
				&& (n.FolderPath.Equals(source, StringComparison.OrdinalIgnoreCase)
					|| n.FolderPath.StartsWith(source + "/", StringComparison.OrdinalIgnoreCase)))
			.Select(n => (Path: n.RelativePath!, Folder: target + n.FolderPath[source.Length..]))
			.ToList();
		var rewritten = 0;
		var broken = new List<string>();
		foreach (var (path, folder) in documents)
		{
			// A failure part-way leaves the documents already moved on the other side and the
			// rest, with the source folder, in place.
			var moved = await MoveAsync(path, fromProject, folder, cancellationToken);
			rewritten += moved.LinksRewritten;
			broken.AddRange(moved.BrokenLinkedFrom);
		}
		// The emptied source folders are removed deepest first; a folder that still holds files
		// the index did not list is kept with them.
		foreach (var folder in subtree.OrderByDescending(f => f.Length))
		{
			try { await sourceFolders.DeleteAsync(folder, deleteContents: false, cancellationToken); }
			catch (IOException) { }
		}
		// One document can link to several moved documents, so its title is reported only once.
		return (target, rewritten, broken.Distinct().ToList());
	}

	async Task<AreaMoveResult> MoveAsync(string path, bool fromProject, string targetFolder, CancellationToken cancellationToken)
	{
		var sourceRepository = fromProject ? _projects : _notes;
		var targetRepository = fromProject ? _notes : _projects;
		var targetFolders = fromProject ? _noteFolders : _projectFolders;
		var original = await sourceRepository.LoadAsync(path, cancellationToken)
			?? throw new FileNotFoundException($"The note '{path}' no longer exists.", path);
		var folder = AreaPathResolver.Normalize(targetFolder);
		// Moving into Projects needs a folder below the top level, because every document there
		// belongs to a project.
		if (!fromProject && folder.Length == 0)
			throw new ArgumentException("A project document belongs in a project, not directly in the Projects folder.", nameof(targetFolder));
		var copy = new Note
		{
			FolderPath = folder,
			Title = original.Title,
			Tags = [.. original.Tags],
			Created = original.Created,
			CreatedBy = original.CreatedBy ?? string.Empty,
			Flagged = original.Flagged,
			Content = original.Content,
			IsProject = !fromProject,
		};
		// The fields are copied one by one into the copy's own dictionary, so the copy and the
		// original do not share it.
		foreach (var field in original.Fields) copy.Fields[field.Key] = field.Value;
		// The copy starts without the original's status.
		NoteStatus.Clear(copy);
		await targetFolders.EnsureAsync(folder, cancellationToken);
		// The first save gives the copy its RelativePath, which the link rewrite below needs as
		// the new location.
		await targetRepository.SaveAsync(copy, overwriteExternalChanges: false, cancellationToken);
		// The note's own links are rewritten for its new location.
		var rewritten = 0;
		(var migratedContent, var count) = AreaLinkRewriter.Rewrite(
			original.Content, original.RelativePath, NoteAreas.Of(original), copy.RelativePath, NoteAreas.Of(copy));
		if (count > 0)
		{
			copy.Content = migratedContent;
			rewritten = count;
			await targetRepository.SaveAsync(copy, overwriteExternalChanges: false, cancellationToken);
		}
		// Verify the copy before the original is allowed to go.
		var verified = await targetRepository.LoadAsync(copy.RelativePath, cancellationToken);
		// Only title and content are compared; any mismatch or a missing copy throws before the
		// original is deleted.
		if (verified is null || verified.Title != copy.Title || verified.Content != copy.Content)
			throw new IOException("The moved note could not be verified, so the original was kept.");
		// Documents that still link to the original location are reported; their links stay as they are.
		var broken = _index.Notes.Select(n => n.Note)
			.Where(n => !n.IsVault && n.RelativePath is not null
				&& (n.IsProject != fromProject || !string.Equals(n.RelativePath, original.RelativePath, StringComparison.OrdinalIgnoreCase))
				&& AreaLinkRewriter.LinksTo(n.Content, n.RelativePath, NoteAreas.Of(n), original.RelativePath, NoteAreas.Of(original)))
			.Select(n => n.Title)
			.Order(StringComparer.CurrentCultureIgnoreCase)
			.ToList();
		// The index takes the copy before the original is deleted, so a failed delete leaves both
		// indexed rather than neither.
		_index.Update(copy);
		await sourceRepository.DeleteAsync(original, cancellationToken);
		_index.Remove(original);
		return new AreaMoveResult(copy, rewritten, broken);
	}
}
