/*
 * Immutable dashboard records for per-status counts and project summaries, whose flags report a
 * zero total or an empty description.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace Zaltavik.App.ViewModels;

public sealed record StatusCountItem(string Key, string Label, int Count);

public sealed record ProjectSummaryItem(
    string Name,
    string Description,
    int Total,
    IReadOnlyList<StatusCountItem> Statuses,
    IReadOnlyList<BarSegment> Bar,
    ICommand Open)
{
    public bool HasDocuments => Total > 0;
    public bool HasDescription => Description.Length > 0;
}
