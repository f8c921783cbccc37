/*
 * Stores vault notes as encrypted files with the .enc extension in nested folders under the
 * resolver's root. Reads go from the file through IVaultService.Decrypt to
 * VaultNoteSerializer.Parse, and the decrypted bytes are zeroed afterwards; saves go the other way
 * and write through a temporary file. Loading, saving and moving first require an unlocked vault
 * and throw VaultLockedException otherwise, while GetStructureAsync and DeleteAsync work while
 * locked. Caller-supplied paths go through AreaPathResolver, which throws ArgumentException for
 * paths outside the root. The last-write time recorded on each read and write lets SaveAsync
 * detect edits made outside this instance.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;

namespace Zaltavik.Core.Vault;

/// <summary>Storage for the encrypted vault — also at the root of the user area.</summary>
public sealed class VaultRepository : IVaultRepository
{
    public const string Extension = ".enc";

    private readonly AreaPathResolver _resolver;
    private readonly IVaultService _vault;
    private readonly VaultNoteSerializer _serializer;
    private readonly TimeProvider _timeProvider;
    private readonly INoteAuthor? _author;

    public VaultRepository(AreaPathResolver resolver, IVaultService vault, VaultNoteSerializer serializer, TimeProvider? timeProvider = null, INoteAuthor? author = null)
    {
        _resolver = resolver;
        _vault = vault;
        _serializer = serializer;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _author = author;
    }

    public Task<IReadOnlyList<VaultFolderInfo>> GetStructureAsync(CancellationToken cancellationToken = default)
    {
        var root = _resolver.Root;
        var folders = new List<VaultFolderInfo>();

        if (Directory.Exists(root))
        {
            // The root folder is listed under the empty path. Each count covers only .enc files
            // directly in that folder, so a folder holding only subfolders reports zero but is
            // still listed.
            folders.Add(new VaultFolderInfo(string.Empty, Directory.EnumerateFiles(root, "*" + Extension, SearchOption.TopDirectoryOnly).Count()));
            foreach (var folder in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories))
            {
                folders.Add(new VaultFolderInfo(Path.GetRelativePath(root, folder).Replace('\\', '/'), Directory.EnumerateFiles(folder, "*" + Extension, SearchOption.TopDirectoryOnly).Count()));
            }
        }

        // The case-insensitive sort puts the root's empty path first.
        return Task.FromResult<IReadOnlyList<VaultFolderInfo>>(folders.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList());
    }

    public async Task<NoteLoadResult> LoadAllAsync(CancellationToken cancellationToken = default)
    {
        RequireUnlocked();

        var notes = new List<Note>();
        var errors = new List<NoteLoadError>();
        if (!Directory.Exists(_resolver.Root))
        {
            return new NoteLoadResult(notes, errors);
        }

        // Sorting by full path gives a stable load order across runs.
        foreach (var path in Directory.EnumerateFiles(_resolver.Root, "*" + Extension, SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase))
        {
            var relative = Path.GetRelativePath(_resolver.Root, path).Replace('\\', '/');
            // Only corrupt-file, I/O and access failures are recorded per file, so one bad note
            // does not stop the rest. Anything else, such as VaultLockedException if the vault
            // locks mid-load, ends the whole load.
            try
            {
                notes.Add(await ReadAsync(path, relative, cancellationToken));
            }
            catch (Exception ex) when (ex is CorruptVaultFileException or IOException or UnauthorizedAccessException)
            {
                errors.Add(new NoteLoadError(relative, ex.Message));
            }
        }

        return new NoteLoadResult(notes, errors);
    }

    public async Task<Note?> LoadAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        RequireUnlocked();

        var path = _resolver.ResolveFile(relativePath);
        // A missing file yields null, while a path outside the root still throws from ResolveFile.
        return File.Exists(path) ? await ReadAsync(path, AreaPathResolver.Normalize(relativePath), cancellationToken) : null;
    }

    public async Task SaveAsync(Note note, bool overwriteExternalChanges = false, CancellationToken cancellationToken = default)
    {
        RequireUnlocked();

        var folder = _resolver.ResolveFolder(note.FolderPath);
        Directory.CreateDirectory(folder);

        var now = _timeProvider.GetLocalNow().DateTime;
        note.Created ??= now;
        note.Updated = now;
        // isNew is judged before FileName is assigned below, so a first save is recognised as one.
        NoteSignature.Apply(note, _author, isNew: note.FileName is null);
        NoteId.Ensure(note);
        note.IsVault = true;
        // New notes get a random name; saved notes keep theirs.
        note.FileName ??= NewFileName(folder);

        var target = Path.Combine(folder, note.FileName);
        // The conflict check is skipped when overwriting is forced, when the note has no recorded
        // write time, or when the file no longer exists. Otherwise any difference from the
        // recorded time counts as an outside edit. The note already carries the new timestamps and
        // name when this throws.
        if (!overwriteExternalChanges && note.FileLastWriteUtc is { } knownWrite
            && File.Exists(target) && File.GetLastWriteTimeUtc(target) != knownWrite)
        {
            throw new NoteConflictException(note.RelativePath!);
        }

        var encrypted = _vault.Encrypt(_serializer.Serialize(note));
        // Writing to a sibling .tmp file and then moving it over the target keeps the previous
        // encrypted file whole if the write fails.
        var temp = target + ".tmp";
        await File.WriteAllBytesAsync(temp, encrypted, cancellationToken);
        File.Move(temp, target, overwrite: true);
        // Recording the new time stops the next save from treating this write as an outside edit.
        note.FileLastWriteUtc = File.GetLastWriteTimeUtc(target);
    }

    public Task MoveAsync(Note note, string newFolderPath, CancellationToken cancellationToken = default)
    {
        RequireUnlocked();

        var relative = note.RelativePath ?? throw new ArgumentException("The note has not been saved yet.", nameof(note));
        var source = _resolver.ResolveFile(relative);
        var target = _resolver.ResolveFolder(newFolderPath);

        // Moving into the note's current folder (compared case-insensitively) is a no-op.
        if (string.Equals(Path.GetDirectoryName(source), target, StringComparison.OrdinalIgnoreCase))
        {
            return Task.CompletedTask;
        }

        Directory.CreateDirectory(target);
        // On a name clash a fresh random name is used instead of overwriting: moving
        // "a/1f2e3d4c.enc" into "b", where "b/1f2e3d4c.enc" already exists, gives the note a new
        // name.
        var fileName = File.Exists(Path.Combine(target, note.FileName!)) ? NewFileName(target) : note.FileName!;
        File.Move(source, Path.Combine(target, fileName));

        // The note's folder and name change only after the file move has succeeded.
        note.FolderPath = AreaPathResolver.Normalize(newFolderPath);
        note.FileName = fileName;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(Note note, CancellationToken cancellationToken = default)
    {
        // A note without a RelativePath was never saved, so there is no file to delete.
        if (note.RelativePath is { } relative)
        {
            File.Delete(_resolver.ResolveFile(relative));
        }

        return Task.CompletedTask;
    }

    private async Task<Note> ReadAsync(string fullPath, string relativePath, CancellationToken cancellationToken)
    {
        // The time is taken before reading. If the file changes in between, the stored time is
        // older than the file's, and the next save reports a conflict instead of overwriting.
        var lastWrite = File.GetLastWriteTimeUtc(fullPath);
        var encrypted = await File.ReadAllBytesAsync(fullPath, cancellationToken);
        var document = _vault.Decrypt(encrypted);
        try
        {
            // Parse receives the bare file name, e.g. "1f2e3d4c" for "1f2e3d4c.enc".
            var note = _serializer.Parse(document, Path.GetFileNameWithoutExtension(fullPath));
            var slash = relativePath.LastIndexOf('/');
            // Folder and file name come from the location on disk, not from the decrypted content:
            // "work/api/1f2e3d4c.enc" gives FolderPath "work/api" and FileName "1f2e3d4c.enc".
            note.FolderPath = slash < 0 ? string.Empty : relativePath[..slash];
            note.FileName = relativePath[(slash + 1)..];
            note.FileLastWriteUtc = lastWrite;
            return note;
        }
        finally
        {
            // The plaintext is wiped whether parsing succeeds or throws.
            CryptographicOperations.ZeroMemory(document);
        }
    }

    private void RequireUnlocked()
    {
        if (!_vault.IsUnlocked)
        {
            throw new VaultLockedException();
        }
    }

    private static string NewFileName(string folder)
    {
        string name;
        do
        {
            // Four random bytes become eight lowercase hex digits plus .enc, e.g. "9a0bc3ff.enc".
            // The loop retries until the name is unused in the folder.
            name = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant() + Extension;
        }
        while (File.Exists(Path.Combine(folder, name)));
        return name;
    }
}
