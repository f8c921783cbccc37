namespace Zaltavik.App.ViewModels;

/// <summary>A tag the search page can filter by, and whether the filter uses it.</summary>
public sealed record SearchTagOption(string Name, bool IsSelected);
