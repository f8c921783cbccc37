/*
 * Dashboard card whose new-project button asks the hosting main window to start a new project; its
 * Size dependency property defaults to Full.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zaltavik.App.Views;

/// <summary>
/// Dashboard card for projects; it can start a new project.
/// </summary>
public partial class ProjectsCard : UserControl
{
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(DashboardCardSize), typeof(ProjectsCard),
            new PropertyMetadata(DashboardCardSize.Full));

    public ProjectsCard()
    {
        InitializeComponent();
    }

    public DashboardCardSize Size
    {
        get => (DashboardCardSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    private async void NewProject_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the card is not hosted in a MainWindow.
        if (Window.GetWindow(this) is MainWindow owner) await owner.StartNewProjectAsync();
    }
}
