using System.Windows;
using Zaltavik.App.ViewModels;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Vault;

namespace Zaltavik.App.Views;

/// <summary>
/// Runs the dialog that picks a destination and fields for a new item and saves the result,
/// so every path that adds an item works the same.
/// </summary>
public sealed class NewItemFlow
{
    private readonly Func<ItemDialog> _createDialog;
    private readonly ClipboardNoteService _notes;
    private readonly ISettingsService _settings;
    private readonly IVaultService _vault;
    private readonly McpProjectFocus _projectFocus;

    public NewItemFlow(Func<ItemDialog> createDialog, ClipboardNoteService notes,
        ISettingsService settings, IVaultService vault, McpProjectFocus projectFocus)
    {
        _projectFocus = projectFocus;
        _createDialog = createDialog;
        _notes = notes;
        _settings = settings;
        _vault = vault;
    }

    /// <summary>
    /// Opens the dialog for the given text so it can be edited before it is saved;
    /// <paramref name="preferVault"/> starts in the vault when it is unlocked.
    /// </summary>
    public async Task<Note?> ShowForTextAsync(string text, string? windowTitle = null,
        string? title = null, bool editableContent = false, bool preferVault = false,
        FolderDestination? destination = null, Window? owner = null,
        FolderDestination? suggested = null)
    {
        // A suggestion is taken as it stands only when no destination was passed.
        var starting = destination is null && suggested is not null
            ? suggested
            : await StartAsync(destination, preferVault);
        var request = new ItemDialogRequest(
            ItemDialogMode.NewFromText,
            windowTitle ?? Loc.T("save.title"),
            Loc.T("common.save"),
            "",
            starting,
            null,
            null,
            string.IsNullOrWhiteSpace(title) ? ClipboardNoteService.SuggestTitle(text) : title.Trim(),
            text,
            editableContent,
            "",
            destination is not null && starting == destination);
        return await RunAsync(request, owner);
    }

    /// <summary>
    /// Opens the same dialog for an empty new item, starting at the given destination while it can still be used.
    /// </summary>
    public async Task<Note?> ShowForNewAsync(FolderDestination destination, Window? owner = null)
    {
        var starting = await StartAsync(destination, false);
        var request = new ItemDialogRequest(
            ItemDialogMode.New,
            Loc.T("main.newItem"),
            Loc.T("common.save"),
            "",
            starting,
            null,
            null,
            "",
            "",
            true,
            "",
            destination is not null && starting == destination);
        return await RunAsync(request, owner);
    }

    /// <summary>
    /// Keeps the dialog open until the save is accepted; a failed save only
    /// reports an error instead of discarding what was just typed.
    /// </summary>
    private async Task<Note?> RunAsync(ItemDialogRequest request, Window? owner)
    {
        while (true)
        {
            // A fresh dialog each pass, because a closed window cannot be shown again.
            var answer = await _createDialog().AskAsync(request, owner);
            if (answer is null)
            {
                return null;
            }

            var (saved, error) = await TrySaveAsync(answer);
            if (saved is not null)
            {
                return saved;
            }

            // Carry the typed fields and the chosen destination into the next dialog, along with
            // the error to show.
            request = request with { Initial = answer.Destination, Title = answer.Title, Content = answer.Content, Error = error };
        }
    }

    /// <summary>
    /// Returns the saved note, or nothing and the error to report.
    /// </summary>
    private async Task<(Note? Note, string? Error)> TrySaveAsync(ItemDialogResult answer)
    {
        // The vault may lock while the dialog is open; the save then goes to the focused project
        // in Projects instead of failing.
        var destination = !_vault.IsUnlocked && answer.Destination.Area == NoteArea.Vault
            ? FolderDestination.Of(NoteArea.Projects, _projectFocus.Current)
            : answer.Destination;
        try
        {
            // The note goes into the chosen area's folder, with the dialog's title and template.
            var note = await _notes.SaveAsNoteAsync(answer.Content, destination.FolderPath, answer.Title, answer.Template,
                toVault: destination.Area == NoteArea.Vault, toProjects: destination.Area == NoteArea.Projects);
            return (note, null);
        }
        catch (System.IO.DirectoryNotFoundException exception)
        {
            return (null, exception.Message);
        }
        catch (InvalidOperationException)
        {
            // Any InvalidOperationException from the save is reported as the locked-vault error.
            return (null, Loc.T("vault.lockedError"));
        }
    }

    /// <summary>
    /// The destination to start from: the one passed in while it can still be used
    /// (not the vault while it is locked); the vault when <paramref name="preferVault"/> and it is
    /// unlocked; otherwise the focused project in Projects.
    /// </summary>
    private async Task<FolderDestination> StartAsync(FolderDestination? destination, bool preferVault)
    {
        // A locked vault destination is dropped here, so the dialog never opens on an area it
        // cannot save to.
        if (destination is not null && (destination.Area != NoteArea.Vault || _vault.IsUnlocked))
        {
            return destination;
        }

        if (preferVault && _vault.IsUnlocked)
        {
            // An empty path selects the vault's top level.
            return FolderDestination.Of(NoteArea.Vault, string.Empty);
        }

        return FolderDestination.Of(NoteArea.Projects, _projectFocus.Current);
    }
}
