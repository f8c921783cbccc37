// Stand-in for the WPF-UI package: puts light or dark theme brushes and the system accent into the
// application resources. No theme dictionaries or backdrops; only the brush keys the App looks up.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark,
}

public static class ApplicationThemeManager
{
    /// <summary>The theme last applied; the accent brushes are shaded for it.</summary>
    internal static ApplicationTheme Current { get; private set; }

    /// <summary>
    /// Replaces the theme brushes in the application resources, so dynamic references to them
    /// repaint. No backdrop is drawn, so <paramref name="backgroundEffect"/> changes nothing.
    /// </summary>
    public static void Apply(ApplicationTheme applicationTheme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica)
    {
        Current = applicationTheme;
        var dark = applicationTheme == ApplicationTheme.Dark;
        Set("TextFillColorPrimaryBrush", dark ? 0xFFFFFFFF : 0xE4000000);
        Set("TextFillColorSecondaryBrush", dark ? 0xC5FFFFFF : 0x9E000000);
        Set("SystemFillColorCriticalBrush", dark ? 0xFFFF99A4 : 0xFFC42B1C);
        Set("SystemFillColorCautionBrush", dark ? 0xFFFCE100 : 0xFF9D5D00);
        Set("ControlStrokeColorDefaultBrush", dark ? 0x12FFFFFFu : 0x0F000000u);
        Set("CardStrokeColorDefaultBrush", dark ? 0x19000000u : 0x0F000000u);
        Set("ApplicationBackgroundBrush", dark ? 0xFF202020 : 0xFFFAFAFA);
        Set("SolidBackgroundFillColorSecondaryBrush", dark ? 0xFF1C1C1C : 0xFFEEEEEE);
    }

    internal static void Set(string key, uint argb)
        => Set(key, Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));

    internal static void Set(string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        Application.Current.Resources[key] = brush;
    }
}

public static class ApplicationAccentColorManager
{
    /// <summary>
    /// The Windows accent (the window glass colour, made opaque) becomes the accent fill; accent
    /// text is it lightened on a dark theme and darkened on a light one, to stay readable.
    /// </summary>
    public static void ApplySystemAccent()
    {
        var accent = SystemParameters.WindowGlassColor;
        accent.A = 0xFF;
        var dark = ApplicationThemeManager.Current == ApplicationTheme.Dark;
        ApplicationThemeManager.Set("AccentFillColorDefaultBrush", accent);
        ApplicationThemeManager.Set("AccentTextFillColorPrimaryBrush", Mix(accent, dark ? Colors.White : Colors.Black, dark ? 0.4 : 0.2));
    }

    private static Color Mix(Color color, Color toward, double share) => Color.FromRgb(
        (byte)(color.R + (toward.R - color.R) * share),
        (byte)(color.G + (toward.G - color.G) * share),
        (byte)(color.B + (toward.B - color.B) * share));
}
