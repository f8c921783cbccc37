// Stand-in for the WPF-UI package: the enums the App names.
namespace Wpf.Ui.Controls;

public enum ControlAppearance
{
    Primary,
    Secondary,
    Transparent,
    Danger,
}

/// <summary>The backdrop a window asks for; the stand-in draws none.</summary>
public enum WindowBackdropType
{
    None,
    Mica,
}

public enum InfoBarSeverity
{
    Informational,
    Warning,
}

public enum ContentDialogButton
{
    Primary,
    Secondary,
    Close,
}

/// <summary>The button that closed a <see cref="ContentDialog"/>; None for the close button.</summary>
public enum ContentDialogResult
{
    None,
    Primary,
    Secondary,
}

/// <summary>The button that closed a <see cref="MessageBox"/>; None for the close button.</summary>
public enum MessageBoxResult
{
    None,
    Primary,
}
