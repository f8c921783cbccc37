/*
 * A checklist row whose label, detail, path and tag are fixed at construction, while the checked
 * state stays editable; SetProperty raises a change notification only when the new value differs.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zaltavik.App.Views;

public sealed class MaintenanceItemRow(string label, string detail, string path, object tag, bool isChecked)
    : ObservableObject
{
    private bool _isChecked = isChecked;

    public string Label { get; } = label;

    public string Detail { get; } = detail;

    public string Path { get; } = path;

    public object Tag { get; } = tag;

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }
}
