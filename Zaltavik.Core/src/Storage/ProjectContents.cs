namespace Zaltavik.Core.Storage;

/// <summary>Counts of what a project folder holds.</summary>
public sealed record ProjectContents(int Documents, int Folders, int HistoryVersions, int BinItems);
