/*
 * A bindable row for one application, holding a fixed icon, display name and executable name plus
 * a check state that the toolkit-generated IsChecked property exposes with change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Media;
using Zaltavik.Core.Settings;

namespace Zaltavik.App.ViewModels;

public sealed partial class CapturedAppRow : ObservableObject
{
    [ObservableProperty]
    private bool _isChecked;

    public CapturedAppRow(string name, string executableName, bool isChecked, ImageSource? icon = null)
    {
        Icon = icon;
        Name = name;
        ExecutableName = executableName;
        // Setting the backing field directly gives the initial value without raising a change
        // notification.
        _isChecked = isChecked;
    }

    public System.Windows.Media.ImageSource? Icon { get; }
    public string Name { get; }
    public string ExecutableName { get; }
}
