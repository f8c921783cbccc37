/*
 * Rebuilds a row of toggle buttons, one per DocumentStatus value, each time Fill is called. A
 * button starts checked only when all selected items share its status. The caption shows that
 * status label or a generic menu text, and hovering a button shows that button's label until the
 * pointer leaves. Clicks hand the status to the callback passed by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Wpf.Ui.Controls;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace Zaltavik.App.Views;

/// <summary>
/// Schnellstatus-Leiste: je ein Statusknopf statt des Statusmenüs.
/// </summary>
public partial class StatusQuickBar : UserControl
{
    /// <summary>
    /// Caption text restored when the pointer leaves a button.
    /// </summary>
    private string _currentCaption = "";

    public StatusQuickBar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Values without their own case get a plain circle icon.
    /// </summary>
    private static SymbolRegular IconOf(DocumentStatus status)
    {
        return status switch
        {
            DocumentStatus.Draft => SymbolRegular.DocumentEdit24,
            DocumentStatus.Working => SymbolRegular.Clock24,
            DocumentStatus.Done => SymbolRegular.CheckmarkCircle16,
            DocumentStatus.Out => SymbolRegular.Archive24,
            _ => SymbolRegular.Circle20,
        };
    }

    /// <summary>
    /// Knöpfe nach Auswahl; choose nimmt den Status.
    /// </summary>
    public void Fill(IReadOnlyCollection<DocumentStatus> selected, Action<DocumentStatus> choose)
    {
        Buttons.Children.Clear();

        // For example, a selection of Done and Done gives Done, while Done and Draft, or an empty
        // selection, gives null and no checked button.
        var current = selected.Count > 0 && selected.Distinct().Count() == 1
            ? selected.First()
            : (DocumentStatus?)null;
        _currentCaption = current is { } set ? NoteStatus.Label(set) : Loc.T("status.menu");
        Caption.Text = _currentCaption;

        foreach (var status in Enum.GetValues<DocumentStatus>())
        {
            var icon = new SymbolIcon
            {
                Symbol = IconOf(status),
                FontSize = 14,
                Foreground = (System.Windows.Media.Brush)FindResource("Status" + status + "Brush"),
            };
            var button = new ToggleButton
            {
                Style = (Style)Resources["StatusBadgeButton"],
                Content = icon,
                IsChecked = current == status,
                ToolTip = Loc.T("status." + NoteStatus.Key(status) + ".hint"),
            };
            // A resource reference, unlike the FindResource lookup above, updates the foreground
            // when the brush resource changes.
            button.SetResourceReference(Control.ForegroundProperty, "Status" + status + "Brush");
            AutomationProperties.SetName(button, NoteStatus.Label(status));
            // Each handler captures its own loop status, so every button reports the status it
            // shows.
            button.Click += (_, _) => choose(status);
            button.MouseEnter += (_, _) => Caption.Text = NoteStatus.Label(status);
            // Restores the caption computed from the selection, not the last hovered label.
            button.MouseLeave += (_, _) => Caption.Text = _currentCaption;
            Buttons.Children.Add(button);
        }
    }
}
