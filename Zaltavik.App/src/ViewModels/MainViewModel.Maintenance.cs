using CommunityToolkit.Mvvm.ComponentModel;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Maintenance;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;

namespace Zaltavik.App.ViewModels;

/// <summary>
/// Hlavni view model aplikace: strom slozek, seznam zaznamu, filtry, Vault a udrzba
/// projektu. Logika je rozdelena do partial trid tohoto typu.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Poradi rizika stavu pro razeni na zacatek projektu. Zadny stav (null) je
    /// nejslabsi — prazdne dokumenty nemaji byt nahore.
    /// </summary>
    private static int StatusRank(DocumentStatus? status) => status switch
    {
        DocumentStatus.Working => 2,
        DocumentStatus.Out => 3,
        DocumentStatus.Done => 4,
        _ => 5,
    };

    /// <summary>
    /// Prevede zaznam schranky na radek seznamu v rezimu schranky: prvni radek
    /// titulek, druhy radek (nebo zdrojova aplikace) nahled, datum zkopirovani jako popis.
    /// </summary>
    private static MainListItem ToListItem(ClipboardItem item)
    {
        // Blank and whitespace-only lines are dropped, so the title is the first non-empty line;
        // all-blank text gives an empty title and preview.
        var lines = item.Text.Split(
            ['\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var firstLine = lines.Length > 0 ? lines[0] : string.Empty;
        // A first line of 150 characters becomes its first 100 characters plus an ellipsis, 101
        // characters in all.
        var title = firstLine.Length > 100 ? firstLine[..100] + "…" : firstLine;
        // For single-line text the source app is shown instead, or nothing when it is null.
        var preview = lines.Length > 1 ? lines[1] : (item.SourceApp ?? string.Empty);
        return new MainListItem(
            "c:" + item.Id,
            title,
            item.CopiedAt.ToLocalTime().ToString("dd.MM. HH:mm"),
            item.Text,
            item,
            preview);
    }

    /// <summary>Zda projekt pouziva kos.</summary>
    public Task<bool> ProjectUsesBinAsync(FolderNodeViewModel project) =>
        _maintenance.UsesBinAsync(project.FolderPath + "/" + Zaltavik.Core.Storage.ProjectInfoFile.FileName);

    /// <summary>
    /// Kandidati udrzby projektu pro zadane lhuty (kategorie -> dny).
    /// Sdilene dokumenty se oznaci.
    /// </summary>
    public IReadOnlyList<MaintenanceCategory> FindMaintenance(
        FolderNodeViewModel project,
        IReadOnlyDictionary<MaintenanceCategoryId, int> days)
    {
        // The notes are copied into a list so the candidates are taken from one fixed snapshot.
        var allNotes = _noteIndex.Notes.Select(n => n.Note).ToList();
        // Ages are measured against local time.
        return MaintenanceCandidates.ForProject(
            allNotes,
            project.FolderPath,
            days,
            DateTime.Now,
            path => _sharing.IsShared(path, NoteArea.Projects));
    }

    /// <summary>Kandidati udrzby kose daneho projektu pro zadanou lhutu ve dnech.</summary>
    public async Task<MaintenanceCategory> FindBinMaintenanceAsync(FolderNodeViewModel project, int days) =>
        MaintenanceCandidates.ForBin(
            await _projectBin.ListAsync(project.FolderPath),
            days,
            DateTime.Now);

    /// <summary>
    /// Provede vybranou udrzbu projektu: zavre editor, ukonci sdileni dotcenych
    /// dokumentu a prenacte index i strom. Chyba se vrati volajicimu k ohlaseni.
    /// </summary>
    public async Task<(MaintenanceResult? Result, string? Error)> RunMaintenanceAsync(
        FolderNodeViewModel project,
        IReadOnlyList<MaintenanceTarget> documents,
        bool permanent,
        IReadOnlyCollection<string> binIds,
        int binDays)
    {
        // This stays null if the operation fails before RunAsync returns.
        MaintenanceResult? result = null;
        var error = await RunFolderOperationAsync(async () =>
        {
            // The editor is closed first so no open document stays in it while maintenance deletes
            // or moves files.
            await Editor.CloseAsync();
            result = await _maintenance.RunAsync(
                project.FolderPath,
                documents,
                permanent,
                binIds,
                binDays);
            // Sharing stops for every selected document, whether or not it ended up permanently
            // deleted.
            foreach (var doc in documents)
            {
                // Dotcene zaznamy se prestanou sdilet.
                _sharing.StopSharing(doc.Path, NoteArea.Projects);
            }
            // The index is reloaded after the changes so the list and the tree no longer show
            // removed documents.
            await _noteIndex.ReloadAsync();
            await RebuildTreeAsync();
        });
        // When the operation reports an error, the result is dropped even if RunAsync had already
        // finished and a later step failed.
        return (error == null ? result : null, error);
    }
}
