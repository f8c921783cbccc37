/*
 * Shows the application logo and the entry assembly's version in a localized line, and closes when
 * its button is clicked.
 */
using System.Reflection;
using System.Windows;
using Zaltavik.App.Interop;
using Zaltavik.Core.Localization;
using WpfUi = Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

public partial class AboutDialog : WpfUi.FluentWindow
{
    public AboutDialog()
    {
        InitializeComponent();

        AppIcon.Source = ApplicationLogo.GetFrame(256);
        VersionText.Text = Loc.F("about.version", GetVersion());
    }

    private static string GetVersion()
    {
        var version = Assembly.GetEntryAssembly()
            ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?.Split('+')[0];
        return version ?? "1.0.0";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
