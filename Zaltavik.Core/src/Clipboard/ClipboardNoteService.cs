using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;
using Zaltavik.Core.Vault;

namespace Zaltavik.Core.Clipboard;

/// <summary>
/// Saves clipboard text as a note — the "Save as Note" action. A normal folder uses
/// <see cref="NoteService" />, a vault folder uses <see cref="VaultNoteService" />, and a
/// Projects folder uses the separate Projects <see cref="NoteService" />.
/// </summary>
public sealed class ClipboardNoteService
{
    private const int MaxSuggestedTitleLength = 80;

    private readonly NoteService _noteService;
    private readonly VaultNoteService? _vaultNoteService;
    private readonly NoteService? _projectNoteService;

    public ClipboardNoteService(NoteService noteService, VaultNoteService? vaultNoteService = null, NoteService? projectNoteService = null)
    {
        _noteService = noteService;
        _vaultNoteService = vaultNoteService;
        _projectNoteService = projectNoteService;
    }

    /// <summary>Folder of the last successful save — the return target for another save.</summary>
    public string LastFolderPath { get; private set; } = string.Empty;

    /// <summary>Whether the last successful save went to the vault.</summary>
    public bool LastSaveWasToVault { get; private set; }

    /// <summary>
    /// The first non-empty line (trimmed, newlines normalized, capped) — a sensible
    /// pre-fill for the title field.
    /// </summary>
    public static string SuggestTitle(string text)
    {
        // Normalizing first means CRLF, CR and LF input all split the same way; whitespace-only
        // input yields an empty title.
        string firstLine = text.ReplaceLineEndings("\n").Split('\n')
            .Select(line => line.Trim())
            .FirstOrDefault(line => line.Length > 0) ?? string.Empty;
        return firstLine.Length <= MaxSuggestedTitleLength
            ? firstLine
            : firstLine[..MaxSuggestedTitleLength].TrimEnd();
    }

    /// <summary>
    /// Creates a note in <paramref name="folderPath" /> from the clipboard text. A blank
    /// title becomes the first line; the text is passed as the note body. Collision
    /// handling comes from the underlying note service.
    /// </summary>
    public async Task<Note> SaveAsNoteAsync(
        string text, string folderPath, string? title = null, NoteTemplate? template = null,
        CancellationToken cancellationToken = default, bool toVault = false, bool toProjects = false)
    {
        string noteTitle = string.IsNullOrWhiteSpace(title) ? SuggestTitle(text) : title.Trim();

        // The Projects branch is checked first and wins if both flags are set; it leaves
        // LastFolderPath and LastSaveWasToVault unchanged.
        if (toProjects)
        {
            NoteService projects = _projectNoteService
                ?? throw new InvalidOperationException("Projects are not available.");
            return await projects.CreateAsync(folderPath, noteTitle, template, initialContent: text, cancellationToken);
        }

        if (toVault)
        {
            VaultNoteService vault = _vaultNoteService
                ?? throw new InvalidOperationException("The vault is not available.");
            Note note = await vault.CreateAsync(folderPath, noteTitle, template, initialContent: text, cancellationToken);
            // Updated only after the create succeeds, so a failed save keeps the previous return
            // target.
            LastFolderPath = AreaPathResolver.Normalize(folderPath);
            LastSaveWasToVault = true;
            return note;
        }

        Note plain = await _noteService.CreateAsync(folderPath, noteTitle, template, initialContent: text, cancellationToken);
        LastFolderPath = AreaPathResolver.Normalize(folderPath);
        LastSaveWasToVault = false;
        return plain;
    }
}
