using System.IO;

namespace Zaltavik.Core.Storage;

/// <summary>Real folders under one area root, in slash form, sorted by case-insensitive ordinal.</summary>
public sealed class NoteFolderService : INoteFolderService
{
	static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars();

	readonly AreaPathResolver _resolver;
	readonly FolderTemplateAssignments _templateAssignments;
	readonly string _templateArea;
	/// <summary>Creates a service for one area root with its template assignments.</summary>
	public NoteFolderService(AreaPathResolver resolver, FolderTemplateAssignments templateAssignments, string templateArea = "snippets") { _resolver = resolver; _templateAssignments = templateAssignments; _templateArea = templateArea; }

	/// <summary>Every folder in the area root, recursively, in slash form — hidden ones stay out.</summary>
	public Task<IReadOnlyList<string>> ListAsync(CancellationToken cancellationToken = default)
	{
		var root = _resolver.Root;
		if (!Directory.Exists(root)) return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
		// The paths are made relative and use forward slashes, so they compare the same way on
		// every platform.
		IReadOnlyList<string> folders = Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
			.Select(dir => Path.GetRelativePath(root, dir).Replace('\\', '/'))
			.Where(path => !HiddenPaths.IsHidden(path))
			.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
			.ToList();
		return Task.FromResult(folders);
	}

	bool IsProjectFolder(string normalizedPath)
		=> FolderTemplateAssignments.IsProject(_templateArea, normalizedPath);

	/// <summary><inheritdoc cref="INoteFolderService.CreateAsync"/></summary>
	public async Task CreateAsync(string folderPath, CancellationToken cancellationToken = default)
	{
		var path = AreaPathResolver.Normalize(folderPath);
		if (path.Length == 0) throw new ArgumentException("Folder path must not be empty.", nameof(folderPath));
		ValidateSegments(path);
		var full = _resolver.ResolveFolder(path);
		if (Directory.Exists(full)) throw new IOException($"Folder '{path}' already exists.");
		Directory.CreateDirectory(full);
		// A project folder carries its information file from the start, not only once a document is saved in it.
		if (IsProjectFolder(path)) await ProjectInfoFile.WriteAsync(full, new ProjectInfo(path, "", 1), cancellationToken);
	}

	/// <summary><inheritdoc cref="INoteFolderService.EnsureAsync"/></summary>
	public Task EnsureAsync(string folderPath, CancellationToken cancellationToken = default)
	{
		var path = AreaPathResolver.Normalize(folderPath);
		ValidateSegments(path);
		// CreateDirectory does nothing if the folder already exists, so calling this again is
		// harmless; the empty path resolves to the root.
		Directory.CreateDirectory(_resolver.ResolveFolder(path));
		return Task.CompletedTask;
	}

	/// <summary>Renames one directory segment and returns the new slash-form path.</summary>
	public async Task<string> RenameAsync(string folderPath, string newName, CancellationToken cancellationToken = default)
	{
		var source = RequireExistingNonRoot(folderPath, out var sourcePath);
		ValidateName(newName);
		var target = Join(ParentOf(sourcePath), newName.Trim());
		MoveFolder(source, sourcePath, target);
		// Template assignments are keyed by path, so they follow the folder to its new path once
		// it has moved on disk.
		await _templateAssignments.MoveAsync(_templateArea, sourcePath, target, cancellationToken);
		// A project's information file names its kind folders, so the rename must follow them.
		if (await IsKindFolderAsync(sourcePath, cancellationToken))
		{
			var projectFolder = _resolver.ResolveFolder(ParentOf(sourcePath));
			var information = await ProjectInfoFile.ReadAsync(projectFolder, cancellationToken);
			await ProjectInfoFile.WriteAsync(projectFolder, ProjectKinds.WithRenamedFolder(information, LastSegment(sourcePath), LastSegment(target)), cancellationToken);
		}
		// Renaming the project's own folder follows into its information file's name.
		if (IsProjectFolder(target))
		{
			var projectFolder = _resolver.ResolveFolder(target);
			var information = await ProjectInfoFile.ReadAsync(projectFolder, cancellationToken);
			// The information file is renamed only while its name still equals the old path, so a
			// name the user changed by hand is kept.
			if (information is not null && information.Name.Equals(sourcePath, StringComparison.OrdinalIgnoreCase))
				await ProjectInfoFile.WriteAsync(projectFolder, information with { Name = target }, cancellationToken);
		}
		return target;
	}

	/// <summary>Moves a folder beneath a parent path and returns its new slash-form path.</summary>
	public async Task<string> MoveAsync(string folderPath, string newParentPath, CancellationToken cancellationToken = default)
	{
		var source = RequireExistingNonRoot(folderPath, out var sourcePath);
		var parent = AreaPathResolver.Normalize(newParentPath);
		ValidateSegments(parent);
		if (!Directory.Exists(_resolver.ResolveFolder(parent)))
			throw new DirectoryNotFoundException($"Folder '{parent}' does not exist.");
		// Moving a folder into itself or one of its own descendants would cut the subtree off from
		// the tree.
		if (parent.Equals(sourcePath, StringComparison.OrdinalIgnoreCase) ||
			parent.StartsWith(sourcePath + "/", StringComparison.OrdinalIgnoreCase))
			throw new ArgumentException("A folder cannot be moved into itself.", nameof(newParentPath));
		if (IsProjectFolder(sourcePath))
			throw new InvalidOperationException("A project always stays in the Projects folder.");
		if (await IsKindFolderAsync(sourcePath, cancellationToken))
			throw new InvalidOperationException("A document kind folder stays in its project; turn the kind off in the project properties.");
		var target = Join(parent, LastSegment(sourcePath));
		MoveFolder(source, sourcePath, target);
		await _templateAssignments.MoveAsync(_templateArea, sourcePath, target, cancellationToken);
		return target;
	}

	/// <summary>Deletes a folder, or its contents plus the folder when recursive.</summary>
	public async Task DeleteAsync(string folderPath, bool deleteContents = false, CancellationToken cancellationToken = default)
	{
		var full = RequireExistingNonRoot(folderPath, out var normalized);
		// A project folder's only content is its information file, which the folder takes along.
		if (!deleteContents && Directory.EnumerateFileSystemEntries(full).Any(entry =>
			!IsProjectFolder(normalized) || !Path.GetFileName(entry).Equals(".project.json", StringComparison.OrdinalIgnoreCase)))
			throw new IOException("Folder is not empty.");
		// A project folder is always deleted recursively, so its information file goes with it.
		await DeleteDirectoryAsync(full, deleteContents || IsProjectFolder(normalized), cancellationToken);
		// Deleted folders—including assigned parents under recursive deletion—release their template assignment.
		await _templateAssignments.RemoveAsync(_templateArea, normalized, cancellationToken);
	}

	static async Task DeleteDirectoryAsync(string full, bool recursive, CancellationToken cancellationToken)
	{
		if (recursive)
		{
			// Delete contents before parent directories: longer paths first.
			var entries = Directory.EnumerateFileSystemEntries(full, "*", SearchOption.AllDirectories)
				.OrderByDescending(path => path.Length)
				.ToList();
			foreach (var entry in entries) await DeleteEntryAsync(entry, cancellationToken);
		}
		await DeleteEntryAsync(full, cancellationToken);
	}

	static Task DeleteEntryAsync(string path, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		return Task.Run(() =>
		{
			// A read-only flag would make the delete fail. When the attributes cannot be read or
			// changed, the delete itself reports the error.
			ClearReadOnlyFlag(path);
			if (Directory.Exists(path)) Directory.Delete(path);
			else File.Delete(path);
		}, cancellationToken);
	}

	static void ClearReadOnlyFlag(string path)
	{
		try
		{
			var attr = File.GetAttributes(path);
			// File.GetAttributes covers directories as well.
			if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attr &~ FileAttributes.ReadOnly);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}

	void MoveFolder(string sourceFull, string sourcePath, string targetPath)
	{
		var target = _resolver.ResolveFolder(targetPath);
		// Only the resolved target is computed before this check, so the same path leaves the disk
		// untouched.
		if (targetPath.Equals(sourcePath, StringComparison.Ordinal)) return;
		// A rename that only changes case goes through a temporary name beside the
		// original, so case-insensitive file systems take the new spelling.
		if (targetPath.Equals(sourcePath, StringComparison.OrdinalIgnoreCase))
		{
			// The temporary name sits beside the original, so both moves stay within the same
			// parent directory.
			var temporary = sourceFull + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
			Directory.Move(sourceFull, temporary);
			Directory.Move(temporary, target);
			return;
		}
		// Either a folder or a file with the target name blocks the move.
		if (Directory.Exists(target) || File.Exists(target))
			throw new IOException($"'{targetPath}' already exists.");
		Directory.Move(sourceFull, target);
	}

	string RequireExistingNonRoot(string folderPath, out string normalized)
	{
		normalized = AreaPathResolver.Normalize(folderPath);
		if (normalized.Length == 0) throw new ArgumentException("The top-level folder cannot be changed.", nameof(folderPath));
		var full = _resolver.ResolveFolder(normalized);
		if (!Directory.Exists(full)) throw new DirectoryNotFoundException($"Folder '{normalized}' does not exist.");
		return full;
	}

	static void ValidateSegments(string normalizedPath)
	{
		if (normalizedPath.Length == 0) return;
		foreach (var segment in normalizedPath.Split('/')) ValidateName(segment);
	}

	static void ValidateName(string name)
	{
		var trimmed = name.Trim();
		// Names are checked after trimming, and a trailing dot is refused, because Windows drops
		// trailing dots from names.
		if (trimmed.Length == 0 || HiddenPaths.IsHiddenName(trimmed) ||
			trimmed.IndexOfAny(InvalidNameChars) >= 0 || trimmed.EndsWith('.'))
			throw new ArgumentException($"'{name}' is not a valid folder name.", nameof(name));
	}

	static string ParentOf(string path)
	{
		var slash = path.LastIndexOf('/');
		return slash < 0 ? string.Empty : path[..slash];
	}

	/// <summary>True when <paramref name="normalizedPath"/> is one of its project's kind folders.</summary>
	async Task<bool> IsKindFolderAsync(string normalizedPath, CancellationToken cancellationToken)
	{
		var parent = ParentOf(normalizedPath);
		// A kind folder is always a direct child of a project folder, so deeper folders are never
		// kind folders.
		if (!IsProjectFolder(parent)) return false;
		// Only an information file that says so makes a folder a kind folder — an unconfigured kind folder moves freely.
		var information = await ProjectInfoFile.ReadAsync(_resolver.ResolveFolder(parent), cancellationToken);
		var setting = information is null || ProjectKinds.KindOf(information, normalizedPath[(parent.Length + 1)..]) is not { } kind
			? null
			: ProjectKinds.SettingOf(information, kind);
		return setting is not null && setting.Enabled;
	}

	static string LastSegment(string path) => path[(path.LastIndexOf('/') + 1)..];

	static string Join(string parent, string name) => parent.Length == 0 ? name : parent + "/" + name;
}
