// Stand-in for the WPF-UI package: the window base class. No backdrop is drawn and the system
// caption stays; the window takes its colours from the theme brushes.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>A WPF window painted with the theme's background and text brushes.</summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow));
    public static readonly DependencyProperty WindowBackdropTypeProperty = DependencyProperty.Register(
        nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow));

    public FluentWindow()
    {
        Theme.Paint(this);
    }

    public bool ExtendsContentIntoTitleBar { get => (bool)GetValue(ExtendsContentIntoTitleBarProperty); set => SetValue(ExtendsContentIntoTitleBarProperty, value); }
    public WindowBackdropType WindowBackdropType { get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty); set => SetValue(WindowBackdropTypeProperty, value); }
}

internal static class Theme
{
    /// <summary>Resource references, so a theme switch repaints; a value the App sets itself wins.</summary>
    public static void Paint(Control control)
    {
        control.SetResourceReference(Control.BackgroundProperty, "ApplicationBackgroundBrush");
        control.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");
    }
}
