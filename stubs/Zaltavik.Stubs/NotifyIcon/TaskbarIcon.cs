// Stand-in for the Hardcodet.NotifyIcon.Wpf package. No shell icon is created: the tray icon keeps
// its settings, and balloon tips have nowhere to show.
using System.Windows;
using System.Windows.Input;

namespace Hardcodet.Wpf.TaskbarNotification;

public enum PopupActivationMode
{
    RightClick,
    DoubleClick,
}

public enum BalloonIcon
{
    None,
    Info,
}

/// <summary>
/// A notification-area icon with a tooltip, a context menu (the element's own ContextMenu) and a
/// double-click command.
/// </summary>
public class TaskbarIcon : FrameworkElement, IDisposable
{
    public System.Drawing.Icon? Icon { get; set; }
    public string? ToolTipText { get; set; }
    public PopupActivationMode MenuActivation { get; set; } = PopupActivationMode.RightClick;
    public ICommand? DoubleClickCommand { get; set; }

    /// <summary>Shows nothing: without a shell icon there is no balloon to show.</summary>
    public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
    {
    }

    /// <summary>Without a shell icon there is nothing to remove.</summary>
    public void Dispose()
    {
    }
}
