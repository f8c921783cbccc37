using Zaltavik.Core.Markdown.Editing;
using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;

namespace Zaltavik.Core.Maintenance;

/// <summary>
/// 정리 후보 한 건이다.
/// </summary>
public sealed record MaintenanceItem(
    string Title,
    string Path,
    DocumentStatus? Status,
    int AgeDays,
    MaintenanceWarning Warnings,
    string? BinId = null);

/// <summary>
/// 판정이 같은 유지보수 항목을 한 묶음으로 나타낸다. <paramref name="Days"/>는 이 묶음에 적용된 기준이며, 항목도
/// 그 기준을 넘는 것만 담는다.
/// </summary>
public sealed record MaintenanceCategory(
    MaintenanceCategoryId Id,
    int Days,
    bool SelectedByDefault,
    IReadOnlyList<MaintenanceItem> Items);

/// <summary>
/// 정리 후보를 판정하는 정적 도구이다. 노트의 상태 판정은
/// <see cref="NoteStatus"/>가 책임지고, 이쪽은 기준일과 묶음만 다룬다.
/// </summary>
public static class MaintenanceCandidates
{
    /// <summary>폐기는 되살릴 필요가 없는 노트이므로 기본은 길다.</summary>
    public const int DefaultObsoleteDays = 90;

    /// <summary>돌아올 예정이 없는 반출 노트도 같은 기준을 쓴다.</summary>
    public const int DefaultOutDays = 90;

    /// <summary>완료는 더 자주 치운다.</summary>
    public const int DefaultDoneDays = 30;

    /// <summary>휴지통 항목의 기본 기준일이다.</summary>
    public const int DefaultBinDays = 30;

    /// <summary>
    /// 카테고리별 기본 기준일을 반환한다.
    /// </summary>
    /// <param name="id">확인할 카테고리</param>
    /// <returns>기본 기준일</returns>
    public static int DefaultDays(MaintenanceCategoryId id) => id switch
    {
        MaintenanceCategoryId.Obsolete => DefaultObsoleteDays,
        MaintenanceCategoryId.OutClosed => DefaultOutDays,
        _ => DefaultDoneDays
    };

    /// <summary>
    /// 카테고리의 기본 선택 여부를 반환한다. 폐기와 돌아올 예정이 없는 반출 묶음만 기본으로 선택된다.
    /// </summary>
    /// <param name="id">확인할 카테고리</param>
    /// <returns>기본 선택 여부</returns>
    public static bool SelectedByDefault(MaintenanceCategoryId id)
        => id is MaintenanceCategoryId.Obsolete or MaintenanceCategoryId.OutClosed;

    /// <summary>
    /// 노트가 속한 프로젝트 항목 카테고리를 반환한다.
    /// </summary>
    /// <param name="note">확인할 노트</param>
    /// <returns>정리 후보 카테고리. 대상이 아니면 <c>null</c></returns>
    public static MaintenanceCategoryId? CategoryOf(Note note) => NoteStatus.Get(note) switch
    {
        DocumentStatus.Obsolete => MaintenanceCategoryId.Obsolete,
        DocumentStatus.Out when !NoteStatus.GetExpectReturn(note) => MaintenanceCategoryId.OutClosed,
        DocumentStatus.Done => MaintenanceCategoryId.DoneOld,
        _ => null
    };

    /// <summary>
    /// 노트가 이 카테고리에서 이 기준을 넘었는지 반환한다.
    /// </summary>
    /// <param name="note">확인할 노트</param>
    /// <param name="category">확인할 카테고리</param>
    /// <param name="days">기준일</param>
    /// <param name="now">현재 시각</param>
    /// <returns>정리 대상 여부</returns>
    public static bool Qualifies(Note note, MaintenanceCategoryId category, int days, DateTime now)
        => category != MaintenanceCategoryId.RecycleBin
           && note.IsProject
           && CategoryOf(note) == category
           && AgeDays(note, now) is int age
           && age >= days;

    /// <summary>
    /// 한 프로젝트의 항목 카테고리마다 나이가 든 노트를 모은다.
    /// </summary>
    /// <param name="allNotes">모든 영역을 포함한 노트</param>
    /// <param name="project">확인할 프로젝트 경로</param>
    /// <param name="days">묶음별 기준일</param>
    /// <param name="now">현재 시각</param>
    /// <param name="isShared">상대 경로가 공유 문서이면 <c>true</c>를 반환하는 판정</param>
    /// <returns>묶음별 대상 노트</returns>
    public static IReadOnlyList<MaintenanceCategory> ForProject(
        IReadOnlyCollection<Note> allNotes,
        string project,
        IReadOnlyDictionary<MaintenanceCategoryId, int> days,
        DateTime now,
        Func<string, bool> isShared)
    {
        // The list is built once, so each of the three categories filters the same snapshot.
        var documents = ProjectDocumentCounts.DocumentsOf(allNotes, project).ToList();
        return new[] { MaintenanceCategoryId.Obsolete, MaintenanceCategoryId.OutClosed, MaintenanceCategoryId.DoneOld }
            .Select(id =>
            {
                // A category missing from the map falls back to its default. For example, an empty
                // map gives Obsolete 90, OutClosed 90 and DoneOld 30.
                int threshold = days.TryGetValue(id, out int d) ? d : DefaultDays(id);
                // The oldest notes come first. The age is computed again for each item. This is
                // safe because Qualifies has already proved it is non-null.
                var items = documents
                    .Where(n => Qualifies(n, id, threshold, now))
                    .OrderByDescending(n => AgeDays(n, now))
                    .Select(n => new MaintenanceItem(
                        n.Title,
                        n.RelativePath,
                        NoteStatus.Get(n),
                        AgeDays(n, now)!.Value,
                        WarningsOf(n, allNotes, isShared)))
                    .ToList();
                // The category keeps the threshold that was actually applied, so the UI shows the
                // same cutoff that filtered the items.
                return new MaintenanceCategory(id, threshold, SelectedByDefault(id), items);
            })
            .ToList();
    }

    /// <summary>
    /// 휴지통 항목 중 보존 기간이 지난 것을 모은다.
    /// </summary>
    /// <param name="binItems">휴지통 항목</param>
    /// <param name="days">기준일</param>
    /// <param name="now">현재 시각</param>
    /// <returns>쓰레기통 묶음</returns>
    public static MaintenanceCategory ForBin(IReadOnlyList<BinItem> binItems, int days, DateTime now)
    {
        // Entries with no deletion time never qualify. This is why the later DeletedAt!.Value
        // cannot fail. The age here is not clamped to zero, unlike AgeDays for notes.
        var items = binItems
            .Where(b => b.DeletedAt is { } deleted && (now - deleted).TotalDays >= days)
            .OrderBy(b => b.DeletedAt)
            .Select(b => new MaintenanceItem(
                b.Title,
                b.Location,
                null,
                (int)Math.Floor((now - b.DeletedAt!.Value).TotalDays),
                MaintenanceWarning.None,
                b.BinId))
            .ToList();
        // RecycleBin is not in the SelectedByDefault list, so this category always starts
        // unselected.
        return new MaintenanceCategory(
            MaintenanceCategoryId.RecycleBin,
            days,
            SelectedByDefault(MaintenanceCategoryId.RecycleBin),
            items);
    }

    /// <summary>
    /// 노트가 머문 날수를 반환한다.
    /// </summary>
    /// <param name="note">확인할 노트</param>
    /// <param name="now">현재 시각</param>
    /// <returns>경과 날수. 기준이 없으면 <c>null</c></returns>
    public static int? AgeDays(Note note, DateTime now)
    {
        // The update time comes first, then the creation time, then the file's write time
        // converted from UTC to local time, so that it matches the local now. If none is set, the
        // age is null and Qualifies rejects the note.
        DateTime? point = note.Updated ?? note.Created ?? note.FileLastWriteUtc?.ToLocalTime();
        return point is not null
            ? Math.Max(0, (int)Math.Floor((now - point.Value).TotalDays))
            : null;
    }

    /// <summary>
    /// 한 항목을 지웠을 때 드러나는 상태를 집계한다.
    /// </summary>
    /// <param name="note">확인할 노트</param>
    /// <param name="allNotes">다른 문서 경로를 확인할 전체 노트</param>
    /// <param name="isShared">상대 경로가 공유 문서이면 <c>true</c>를 반환하는 판정</param>
    /// <returns>항목 상태</returns>
    private static MaintenanceWarning WarningsOf(
        Note note,
        IReadOnlyCollection<Note> allNotes,
        Func<string, bool> isShared)
    {
        // The warnings are flags, so one item can be shared, linked and carry open tasks all at
        // the same time.
        string path = note.RelativePath;
        var warnings = MaintenanceWarning.None;
        if (isShared(path))
            warnings |= MaintenanceWarning.Shared;
        // A note counts as linking here only if it is outside the vault and is not this same
        // project file; a scrap with the same relative path is still checked, because paths are
        // compared only between project notes. The link area of the source follows whether it is a
        // project or a scrap.
        if (allNotes.Any(other => !other.IsVault && other.RelativePath is { } linked
                && (!other.IsProject || !linked.Equals(path, StringComparison.OrdinalIgnoreCase))
                && AreaLinkRewriter.LinksTo(other.Content, linked, other.IsProject ? NoteArea.Projects : NoteArea.Snippets, path, NoteArea.Projects)))
            warnings |= MaintenanceWarning.LinkedFrom;
        // Open tasks are flagged only when some task is unfinished. Content with no tasks adds no
        // warning.
        var tasks = TaskProgress.Count(note.Content);
        if (tasks.HasTasks && tasks.Done < tasks.Total)
            warnings |= MaintenanceWarning.OpenTasks;
        return warnings;
    }
}
