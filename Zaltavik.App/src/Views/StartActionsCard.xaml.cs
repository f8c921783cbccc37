/*
 * Forwards the new-project, workspaces and settings clicks to the main window hosting this card.
 * The window is looked up at click time, and when the card is not inside a MainWindow the clicks
 * do nothing. Size is a dependency property defaulting to Full; no logic here reads it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Zaltavik.App.Views;

/// <summary>
/// Schnellstart-Kachel: Neues Projekt, Workspaces und Einstellungen.
/// </summary>
public partial class StartActionsCard : UserControl
{
    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
        nameof(Size),
        typeof(DashboardCardSize),
        typeof(StartActionsCard),
        new PropertyMetadata(DashboardCardSize.Full));

    public StartActionsCard()
    {
        InitializeComponent();
    }

    public DashboardCardSize Size
    {
        get => (DashboardCardSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>
    /// Returns null when the card is not hosted in a MainWindow.
    /// </summary>
    private MainWindow? Main

    {
        get { return Window.GetWindow(this) as MainWindow; }
    }

    /// <summary>
    /// Event handlers must be async void; the project start is awaited only when a main window is
    /// found.
    /// </summary>
    private async void NewProject_Click(object sender, RoutedEventArgs e)
    {
        if (Main is { } main)
        {
            await main.StartNewProjectAsync();
        }
    }

    private void Workspaces_Click(object sender, RoutedEventArgs e)
    {
        Main?.RequestWorkspaces();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        Main?.RequestSettings();
    }
}
