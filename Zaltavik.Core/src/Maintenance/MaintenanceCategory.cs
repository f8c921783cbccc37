namespace Zaltavik.Core.Maintenance;

/// <summary>هر گروه از بخش تمیزکاری.</summary>
public enum MaintenanceCategoryId
{
    Obsolete,
    OutClosed,
    DoneOld,
    /// <summary>
    /// The recycle bin is listed as its own cleanup group.
    /// </summary>
    RecycleBin
}

/// <summary>هشدارهایی که کنار یک نامزد نمایش داده می‌شوند.</summary>
[Flags]
public enum MaintenanceWarning
{
    /// <summary>
    /// Flags, so one candidate can show several warnings at once.
    /// </summary>
    None = 0,
    Shared = 1 << 0,
    LinkedFrom = 1 << 1,
    OpenTasks = 1 << 2
}
