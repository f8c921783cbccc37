using CommunityToolkit.Mvvm.ComponentModel;

namespace Zaltavik.App.ViewModels;

/// <summary>One workspace row: its id, name, active state and whether it is allowed.</summary>
public sealed partial class McpWorkspaceRowViewModel : ObservableObject
{
    [ObservableProperty] private bool _isAllowed;

    public McpWorkspaceRowViewModel(string id, string name, bool isActive, bool isAllowed)
    {
        Id = id;
        Name = name;
        IsActive = isActive;
        // The backing field is set directly so constructing a row raises no IsAllowed change.
        _isAllowed = isAllowed;
    }

    public string Id { get; }
    public string Name { get; }
    public bool IsActive { get; }
}
