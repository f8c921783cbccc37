using Microsoft.Win32;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Zaltavik.Core.Settings;

namespace Zaltavik.App.Startup;

/// <summary>
/// Applies the app theme (Settings → Theme). Follow-Windows tracks system changes;
/// switching produces no restart.
/// </summary>
public sealed class ThemeService
{
    private AppTheme _theme = AppTheme.System;

    /// <summary>Creates the service.</summary>
    public ThemeService()
    {
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Only General preference changes matter and only when following Windows; the event
            // arrives on a system thread, hence the dispatcher.
            if (e.Category == UserPreferenceCategory.General && _theme == AppTheme.System)
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Refresh(false));
        };
    }

    /// <summary>True when a dark theme is active (explicit Dark, or Follow-Windows on a dark Windows).</summary>
    public bool IsDark { get; private set; }

    /// <summary>Raised when the active theme changes, so UI can refresh themed colors.</summary>
    public event EventHandler? Changed;

    /// <summary>Applies the chosen theme; called at startup and after Settings saves.</summary>
    public void Apply(AppTheme theme)
    {
        _theme = theme;
        Refresh(force: true);
    }

    private void Refresh(bool force = false)
    {
        var dark = _theme == AppTheme.Dark
            || (_theme == AppTheme.System && WindowsUsesDarkApps());
        // Forced refreshes reapply resources even with no theme change, but Changed fires only on
        // an actual light/dark switch.
        if (!force && dark == IsDark)
            return;

        var changed = dark != IsDark;
        IsDark = dark;
        ApplicationThemeManager.Apply(dark ? ApplicationTheme.Dark : ApplicationTheme.Light, WindowBackdropType.Mica);
        ApplicationAccentColorManager.ApplySystemAccent();
        SwapColors("CodeColors", dark);
        SwapColors("StatusColors", dark);
        if (changed)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Swaps a Light/Dark colors dictionary pair while keeping its position in the merged
    /// list, so the semantic aliases that follow (DocFill, CodeBlockText) are unaffected.
    /// </summary>
    private static void SwapColors(string name, bool dark)
    {
        var merged = System.Windows.Application.Current.Resources.MergedDictionaries;
        var index = merged.ToList().FindIndex(
            d => d.Source?.OriginalString.Contains(name + ".", StringComparison.Ordinal) == true);
        // With no such dictionary merged, nothing is swapped.
        if (index < 0)
            return;
        merged[index] = new System.Windows.ResourceDictionary
        { Source = new Uri($"Styles/{name}.{(dark ? "Dark" : "Light")}.xaml", UriKind.Relative) };
    }

    private static bool WindowsUsesDarkApps()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        var value = key?.GetValue("AppsUseLightTheme");
        // A missing key or non-integer value counts as light.
        return value is int raw && raw == 0;
    }
}
