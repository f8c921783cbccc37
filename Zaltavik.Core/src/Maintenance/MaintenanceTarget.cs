namespace Zaltavik.Core.Maintenance;

/// <summary>
/// 유지보수할 항목과 그것이 적용받는 묶음의 기준일이다.
/// </summary>
public sealed record MaintenanceTarget(string Path, MaintenanceCategoryId Category, int Days);
