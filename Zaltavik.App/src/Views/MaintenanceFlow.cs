/*
 * Runs the two cleanup flows. The project flow fills four category rows from the view model, shows
 * the dialog, turns the checked items into trash targets and bin ids, asks again in a message box,
 * then runs the maintenance and reports counts. The workspace flow scans MCP backup files and the
 * request log next to the request log path, lets the user pick them, and deletes the picked ones
 * directly. In both flows the same loader fills the rows before the dialog opens and refills a row
 * when the dialog reports a change to its days.
 */
using System.IO;
using System.Windows;
using Zaltavik.App.ViewModels;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Maintenance;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;

namespace Zaltavik.App.Views;

// Orchestrates the "daten cleanen" flow: builds a dialog per project (and one for
// the workspace MCP leftovers), shows it, confirms and applies the chosen action.
public static class MaintenanceFlow
{
    /// <summary>
    /// Localization key fragment per category; any id not listed here falls back to the recycle bin
    /// key.
    /// </summary>
    private static string Key(MaintenanceCategoryId id) => id switch
    {
        MaintenanceCategoryId.Obsolete => "obsolete",
        MaintenanceCategoryId.OutClosed => "outClosed",
        MaintenanceCategoryId.DoneOld => "doneOld",
        _ => "recycleBin",
    };

    /// <summary>
    /// Title and description are read from "maintenance.cat.&lt;key&gt;" and
    /// "maintenance.cat.&lt;key&gt;.desc".
    /// </summary>
    private static MaintenanceRow NewRow(MaintenanceCategoryId id, int days) => new(
        id,
        Loc.T("maintenance.cat." + Key(id)),
        Loc.T("maintenance.cat." + Key(id) + ".desc"),
        canEditDays: true,
        days);

    public static async Task RunForProjectAsync(Window owner, MainViewModel viewModel, FolderNodeViewModel project)
    {
        var binEnabled = await viewModel.ProjectUsesBinAsync(project);
        var rows = new[]
        {
            MaintenanceCategoryId.Obsolete,
            MaintenanceCategoryId.OutClosed,
            MaintenanceCategoryId.DoneOld,
        }.Select(id => NewRow(id, MaintenanceCandidates.DefaultDays(id))).ToList();
        var binRow = NewRow(MaintenanceCategoryId.RecycleBin, MaintenanceCandidates.DefaultDays(MaintenanceCategoryId.RecycleBin));
        rows.Add(binRow);

        // Also passed to the dialog as its reload callback. For a normal category it recomputes
        // all categories using the current days of every non-bin row, then keeps only the one
        // matching this row. First throws if that id is absent. Items start checked only when the
        // category selects by default and the item carries no warnings.
        async Task LoadAsync(MaintenanceRow row)
        {
            var id = (MaintenanceCategoryId)row.Key;
            MaintenanceCategory category;
            if (id == MaintenanceCategoryId.RecycleBin)
            {
                category = await viewModel.FindBinMaintenanceAsync(project, row.Days);
            }
            else
            {
                var days = rows.Where(r => r.Key is not MaintenanceCategoryId.RecycleBin)
                    .ToDictionary(r => (MaintenanceCategoryId)r.Key, r => r.Days);
                category = viewModel.FindMaintenance(project, days).First(c => c.Id == id);
            }

            row.SetItems(category.Items.Select(i => new MaintenanceItemRow(
                i.Title, Detail(i), i.Path, i, category.SelectedByDefault && i.Warnings == MaintenanceWarning.None)));
        }

        // Rows are filled one after another before the dialog opens, so it never shows an unloaded
        // row.
        foreach (var row in rows)
        {
            await LoadAsync(row);
        }

        if (!MaintenanceDialog.Ask(owner, Loc.T("maintenance.hint"), rows, LoadAsync, true, binEnabled, out var permanent))
        {
            return;
        }

        // Row days travel with each target, so the threshold the user last set reaches
        // RunMaintenanceAsync.
        var toTrash = rows.Where(r => r.Key is not MaintenanceCategoryId.RecycleBin)
            .SelectMany(r => r.Selected.Select(i => new MaintenanceTarget(i.Path, (MaintenanceCategoryId)r.Key, r.Days))).ToList();
        // Bin rows carry the MaintenanceItem as Tag, and its BinId identifies the bin entry to
        // delete.
        var binDelete = binRow.Selected.Select(i => ((MaintenanceItem)i.Tag!).BinId!).ToList();

        // total counts deletions that cannot be undone; moved counts items going to the trash. For
        // example, with 3 trash items and 2 bin items: without permanent, total is 2 and moved is
        // 3, giving the mixed text; with permanent, total is 5 and moved is 0, giving the
        // permanent text.
        var total = (permanent ? toTrash.Count : 0) + binDelete.Count;
        var moved = permanent ? 0 : toTrash.Count;
        var confirm = total == 0
            ? Loc.F("maintenance.confirmTrash", moved)
            : moved == 0
                ? Loc.F("maintenance.confirmPermanent", total)
                : Loc.F("maintenance.confirmMixed", moved, total);
        // A warning icon appears whenever something is deleted outright, and No is the default
        // button.
        if (MessageBox.Show(owner, confirm, Loc.T("maintenance.title"), MessageBoxButton.YesNo,
                total > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        var (result, error) = await viewModel.RunMaintenanceAsync(project, toTrash, permanent, binDelete, binRow.Days);
        if (error is not null)
        {
            MessageBox.Show(owner, error, Loc.T("maintenance.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else if (result is not null)
        {
            // Permanent deletions and bin deletions are reported together as one deleted figure.
            MessageBox.Show(owner, Loc.F("maintenance.result", result.Trashed, result.Deleted + result.BinDeleted, result.Skipped, result.Failed), Loc.T("maintenance.title"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Joins the age text with one text per warning flag, using " · ", so an old shared item reads
    /// as its age followed by the shared warning.
    /// </summary>
    private static string Detail(MaintenanceItem item)
    {
        var parts = new List<string> { Loc.F("maintenance.age", item.AgeDays) };
        if (item.Warnings.HasFlag(MaintenanceWarning.Shared))
        {
            parts.Add(Loc.T("maintenance.warn.shared"));
        }

        if (item.Warnings.HasFlag(MaintenanceWarning.LinkedFrom))
        {
            parts.Add(Loc.T("maintenance.warn.linked"));
        }

        if (item.Warnings.HasFlag(MaintenanceWarning.OpenTasks))
        {
            parts.Add(Loc.T("maintenance.warn.tasks"));
        }

        return string.Join(" · ", parts);
    }

    public static void RunForWorkspace(Window owner)
    {
        // settings.json is expected in the same folder as the MCP request log.
        var settingsPath = Path.Combine(Path.GetDirectoryName(App.McpRequestLogPath)!, "settings.json");
        var backups = new MaintenanceRow("backups", Loc.T("maintenance.cat.mcpBackups"), Loc.T("maintenance.cat.mcpBackups.desc"), canEditDays: true, days: 30);
        var log = new MaintenanceRow("log", Loc.T("maintenance.cat.mcpLog"), Loc.T("maintenance.cat.mcpLog.desc"), canEditDays: false, days: 0);

        CheckboxFor(backups);
        CheckboxFor(log);

        // showPermanent is false, so no permanent checkbox is shown and the out value is always
        // false here.
        if (!MaintenanceDialog.Ask(owner, Loc.T("maintenance.hintWorkspace"), [backups, log], CheckboxFor, false, true, out _))
        {
            return;
        }

        // The backup item stands for many files, so the total counts files, not checked items; for
        // example, 4 backup files plus the log gives 5.
        var removeBackups = backups.Selected.Sum(i => ((BackupFiles)i.Tag!).Files.Count);
        var removeLog = log.Selected.Any();
        var total = removeBackups + (removeLog ? 1 : 0);
        // With nothing selected the flow ends quietly, without a confirmation prompt.
        if (total == 0 || MessageBox.Show(owner, Loc.F("maintenance.confirmPermanent", total), Loc.T("maintenance.title"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        var done = 0;
        foreach (var item in backups.Selected)
        {
            // done grows by the count returned from DeleteBackups, and the log adds 1 once
            // cleared; total minus done is reported as failed.
            done += McpHousekeeping.DeleteBackups(settingsPath, ((BackupFiles)item.Tag!).Files);
        }

        if (removeLog)
        {
            McpHousekeeping.ClearLog(settingsPath);
            done++;
        }

        MessageBox.Show(owner, Loc.F("maintenance.result", 0, done, 0, total - done), Loc.T("maintenance.title"), MessageBoxButton.OK, MessageBoxImage.Information);

        // Serves as both the initial loader and the dialog's reload callback. Each call rescans
        // with the current backup days and the current time, then fills only the row it was given.
        Task CheckboxFor(MaintenanceRow row)
        {
            var status = McpHousekeeping.Find(settingsPath, backups.Days, DateTime.Now);
            if (row == log)
            {
                // No item when the log size is zero or less; otherwise one preselected item.
                row.SetItems(status.LogBytes <= 0 ? [] :
                [
                    new MaintenanceItemRow(Loc.F("maintenance.logItem", Size(status.LogBytes)), string.Empty, McpRequestLogPathText(), new LogFile(), true),
                ]);
            }
            else
            {
                row.SetItems(status.BackupFiles.Count <= 0 ? [] :
                [
                    new MaintenanceItemRow(Loc.F("maintenance.backupsItem", status.BackupFiles.Count, Size(status.BackupBytes)), string.Empty, "mcp-backups", new BackupFiles(status.BackupFiles), true),
                ]);
            }

            return Task.CompletedTask;
        }
    }

    // Display path shown for the request log item.
    private static string McpRequestLogPathText() => "mcp-requests.log";

    /// <summary>
    /// Uses 1024-based steps and at most one decimal, for example 1536 bytes becomes 1.5 KB and 500
    /// bytes stays 500 B.
    /// </summary>
    private static string Size(long bytes) => bytes < 1024 ? bytes + " B"
        : bytes < 1024 * 1024 ? (bytes / 1024d).ToString("0.#") + " KB"
        : (bytes / 1024d / 1024d).ToString("0.#") + " MB";

    /// <summary>
    /// Tag types for the workspace items; BackupFiles carries the file list that DeleteBackups
    /// receives.
    /// </summary>
    private sealed record BackupFiles(IReadOnlyList<string> Files);
    private sealed record LogFile;
}
