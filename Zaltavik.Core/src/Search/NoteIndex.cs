/*
 * Keeps a lock-guarded, case-insensitive map from note index keys to IndexedNote entries, merged
 * from three sources: the main repository, an optional project repository, and an optional vault
 * repository. The vault is read only while the vault service reports it unlocked. ReloadAsync
 * rebuilds everything, while RefreshAsync, Update and Remove patch single entries or folders.
 * Vault lock-state events add or drop vault entries. Load errors are kept per source, with project
 * and vault paths prefixed "projects/" and "vault/", and Errors merges them. Changed is raised
 * after mutations, once the lock is released.
 */
using Zaltavik.Core.Logging;
using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;
using Zaltavik.Core.Vault;

namespace Zaltavik.Core.Search;

/// <summary>
/// The single source of truth for the loaded notes.
/// </summary>
public sealed class NoteIndex
{
    private readonly INoteRepository _repository;
    private readonly IVaultRepository? _vaultRepository;
    private readonly IVaultService? _vault;
    private readonly INoteRepository? _projectRepository;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Guards _byKey and the three error lists. Readers copy under it, so callers get snapshots
    /// that a later reload cannot alter.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keys that differ only by case share one entry, and the later insert wins.
    /// </summary>
    private readonly Dictionary<string, IndexedNote> _byKey = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<NoteLoadError> _errors = [];
    private IReadOnlyList<NoteLoadError> _vaultErrors = [];
    private IReadOnlyList<NoteLoadError> _projectErrors = [];

    public NoteIndex(INoteRepository repository, IVaultRepository? vaultRepository = null, IVaultService? vault = null, IAppLogger? logger = null, INoteRepository? projectRepository = null)
    {
        _repository = repository;
        _vaultRepository = vaultRepository;
        _vault = vault;
        _projectRepository = projectRepository;
        _logger = logger ?? NullAppLogger.Instance;
        if (_vault is not null)
            _vault.StateChanged += OnVaultStateChanged;
    }

    public event EventHandler? Changed;

    public IReadOnlyList<IndexedNote> Notes
    {
        // The copy is taken under the lock so callers can enumerate it while a reload replaces the
        // map.
        get { lock (_lock) return _byKey.Values.ToArray(); }
    }

    public IReadOnlyList<NoteLoadError> Errors
    {
        get
        {
            lock (_lock)
                return _errors.Concat(_vaultErrors).Concat(_projectErrors).ToArray();
        }
    }

    /// <summary>True when another loaded, live note uses the given ID — the basis for conflict warnings.</summary>
    public bool IsIdUsedByAnother(Note note)
    {
        var id = NoteId.Get(note);
        if (id is null)
            return false;

        // A note with the same ID counts as another one when it is in a different area or at a
        // different path. The note itself is excluded by matching flags and a path compared
        // ignoring case.
        lock (_lock)
            return _byKey.Values.Any(other =>
                NoteId.Get(other.Note) == id
                && (other.Note.IsVault != note.IsVault || other.Note.IsProject != note.IsProject || !string.Equals(other.Note.RelativePath, note.RelativePath, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>True when any loaded note has the normalized custom field name.</summary>
    public bool IsKnownField(string normalizedName)
    {
        lock (_lock)
            return _byKey.Values.Any(n => n.Fields.ContainsKey(normalizedName));
    }

    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        // All reads finish before the lock is taken, because a lock cannot span an await. Readers
        // keep seeing the old contents until the swap below.
        var result = await _repository.LoadAllAsync(cancellationToken);

        // The vault is loaded only while unlocked, and re-loaded when its lock state changes (see OnVaultStateChanged).
        var vaultResult = await TryLoadVaultAsync(cancellationToken);

        // Linked project notepads, read as a further note source.
        var projectResult = _projectRepository is not null ? await _projectRepository.LoadAllAsync(cancellationToken) : null;

        lock (_lock)
        {
            // Main notes go in first, then project notes, then vault notes. A later source
            // overwrites an earlier entry with the same key.
            _byKey.Clear();
            foreach (var note in result.Notes)
                _byKey[note.IndexKey] = IndexedNote.Create(note);
            _errors = result.Errors;
            LogSkipped(result.Errors);

            foreach (var note in projectResult?.Notes ?? [])
                _byKey[note.IndexKey] = IndexedNote.Create(note);
            // Project errors get the same "projects/" prefix that RefreshAsync's errorKey uses, so
            // a later refresh of that file can find and clear them.
            _projectErrors = (projectResult?.Errors ?? []).Select(e => new NoteLoadError("projects/" + e.RelativePath, e.Message)).ToList();
            LogSkipped(_projectErrors);

            // Lock state is checked again because the vault may have locked while files were read.
            // In that case Clear has already dropped vault entries, and only the vault errors need
            // resetting.
            if (vaultResult is not null && IsVaultUnlocked)
                AddVaultNotes(vaultResult);
            else
                _vaultErrors = [];
        }

        RaiseChanged();
    }

    public Task RefreshAsync(string relativePath, CancellationToken cancellationToken = default)
        => RefreshAsync(_repository, relativePath, isProject: false, cancellationToken);

    public Task RefreshProjectAsync(string relativePath, CancellationToken cancellationToken = default)
        => _projectRepository is not null ? RefreshAsync(_projectRepository, relativePath, isProject: true, cancellationToken) : Task.CompletedTask;

    private async Task RefreshAsync(INoteRepository repository, string relativePath, bool isProject, CancellationToken cancellationToken)
    {
        Note? note = null;
        NoteLoadError? error = null;
        // Only format, I/O and access failures are turned into a load error. Anything else,
        // cancellation included, propagates and leaves the index untouched.
        var errorPath = isProject ? "projects/" + AreaPathResolver.Normalize(relativePath) : relativePath;
        try
        {
            note = await repository.LoadAsync(relativePath, cancellationToken);
        }
        catch (Exception ex) when (ex is NoteFormatException or IOException or UnauthorizedAccessException)
        {
            error = new NoteLoadError(errorPath, ex.Message);
            LogSkipped([error]);
        }

        lock (_lock)
        {
            var normalized = AreaPathResolver.Normalize(relativePath);
            // The vault flag is always false here, so a refresh only ever targets main or project
            // entries.
            var key = Note.IndexKeyFor(normalized, false, isProject);
            var errorKey = isProject ? "projects/" + normalized : normalized;
            // Any earlier error for this path is removed first, so a successful reload clears a
            // past failure.
            IReadOnlyList<NoteLoadError> withoutThis(IReadOnlyList<NoteLoadError> list) => list.Where(e => !e.RelativePath.Equals(errorKey, StringComparison.OrdinalIgnoreCase)).ToList();
            if (isProject) _projectErrors = withoutThis(_projectErrors); else _errors = withoutThis(_errors);
            // A null note with no error drops the entry without recording an error.
            if (note is not null)
                _byKey[key] = IndexedNote.Create(note);
            else
            {
                _byKey.Remove(key);
                if (error is not null)
                {
                    if (isProject) _projectErrors = [.. _projectErrors, error]; else _errors = [.. _errors, error];
                }
            }
        }

        RaiseChanged();
    }

    /// <summary>Replaces a note that was just saved, keeping the index in step with the file on disk.</summary>
    public void Update(Note note)
    {
        // A note without an IndexKey is rejected before the index or listeners are touched.
        var key = note.IndexKey ?? throw new ArgumentException("The note has not been saved yet.", nameof(note));

        lock (_lock)
            _byKey[key] = IndexedNote.Create(note);

        RaiseChanged();
    }

    public void Remove(string relativePath, bool isFolder = false, bool isProject = false)
    {
        var normalized = AreaPathResolver.Normalize(relativePath);
        var key = Note.IndexKeyFor(normalized, false, isProject);

        bool changed;
        lock (_lock)
        {
            if (isFolder)
            {
                // Only entries under the folder are removed: a key starting with key + "/"
                // matches, while a sibling that merely shares the prefix text does not.
                var prefix = key + "/";
                var removing = _byKey.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
                removing.ForEach(k => _byKey.Remove(k));
                changed = removing.Count > 0;
            }
            else
            {
                changed = _byKey.Remove(key);
            }
        }

        if (changed)
            RaiseChanged();
    }

    /// <summary>Drops a single note from the index — used when a note moves out of the area this index covers.</summary>
    public void Remove(Note note)
    {
        // A note with no IndexKey was never indexed, so nothing changes and no event fires.
        if (note.IndexKey is not { } key)
            return;

        bool changed;
        lock (_lock)
            changed = _byKey.Remove(key);

        if (changed)
            RaiseChanged();
    }

    private bool IsVaultUnlocked => _vault?.IsUnlocked == true;

    private void OnVaultStateChanged(object? sender, EventArgs e)
    {
        // The load is started without being awaited, so the handler returns at once. Locking, by
        // contrast, drops vault entries immediately.
        if (IsVaultUnlocked)
            _ = LoadVaultNotesAsync();
        else
            RemoveVaultNotes();
    }

    /// <summary>Loads the (now) unlocked vault's notes into the index. Called when the vault is unlocked.</summary>
    private async Task LoadVaultNotesAsync()
    {
        var result = await TryLoadVaultAsync(CancellationToken.None);
        if (result is null)
            return;

        lock (_lock)
        {
            // If the vault locked again during the read, the result is discarded and Changed is
            // not raised.
            if (!IsVaultUnlocked)
                return;
            AddVaultNotes(result);
        }

        RaiseChanged();
    }

    /// <summary>Reads the unlocked vault's notes, or null while locked/unavailable.</summary>
    private async Task<NoteLoadResult?> TryLoadVaultAsync(CancellationToken cancellationToken)
    {
        if (_vaultRepository is null || !IsVaultUnlocked)
            return null;
        // A VaultLockedException is treated like a locked vault. Other exceptions propagate to the
        // caller.
        try { return await _vaultRepository.LoadAllAsync(cancellationToken); }
        catch (VaultLockedException) { return null; }
    }

    /// <summary>Replaces all vault notes with the given, already-read result.</summary>
    private void AddVaultNotes(NoteLoadResult result)
    {
        // Drop any existing vault entries before adding a fresh set.
        foreach (var key in _byKey.Where(p => p.Value.Note.IsVault).Select(p => p.Key).ToList())
            _byKey.Remove(key);

        foreach (var note in result.Notes)
            _byKey[note.IndexKey] = IndexedNote.Create(note);

        // Callers already hold _lock here. Earlier vault errors are replaced rather than appended
        // to.
        LogSkippedVaultFiles(result.Errors);
        _vaultErrors = result.Errors
            .Select(e => new NoteLoadError("vault/" + e.RelativePath, e.Message))
            .ToList();
    }

    private void RemoveVaultNotes()
    {
        bool changed;
        lock (_lock)
        {
            // Vault entries are found by the note's IsVault flag, not by their key.
            var vaultKeys = _byKey.Where(p => p.Value.Note.IsVault).Select(p => p.Key).ToList();
            vaultKeys.ForEach(k => _byKey.Remove(k));
            _vaultErrors = [];
            changed = vaultKeys.Count > 0;
        }

        if (changed)
            RaiseChanged();
    }

    private void LogSkipped(IEnumerable<NoteLoadError> errors)
    {
        foreach (var error in errors)
            _logger.Warning($"Note skipped (unreadable): {error.RelativePath}: {error.Message}");
    }

    private void LogSkippedVaultFiles(IEnumerable<NoteLoadError> errors)
    {
        foreach (var error in errors)
            _logger.Warning($"Vault file skipped (damaged or unreadable): vault/{error.RelativePath}");
    }

    /// <summary>
    /// Every caller invokes this after releasing _lock, and handlers run synchronously on the
    /// thread that made the change.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
