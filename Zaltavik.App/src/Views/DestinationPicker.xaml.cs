using System;
using System.Windows;

namespace Zaltavik.App.Views;

public partial class DestinationPicker : System.Windows.Controls.UserControl
{
    public DestinationPicker()
    {
        InitializeComponent();
    }

    /// <summary>Raised when the locked state's Unlock button is clicked.</summary>
    public event EventHandler? UnlockRequested;

    /// <summary>
    /// Moves keyboard focus onto the most useful part of the picker: the open
    /// Projects' folder tree when it is visible, otherwise the Areas list (also
    /// when the tree is showing but empty). Used after a picker swap such as
    /// opening or closing a Project.
    /// </summary>
    public void FocusTree()
    {
        (FolderTree.IsVisible && FolderTree.HasItems ? (UIElement)FolderTree : AreaList).Focus();
    }

    /// <summary>
    /// Does nothing when no handler is attached.
    /// </summary>
    private void Unlock_Click(object sender, RoutedEventArgs e) =>
        UnlockRequested?.Invoke(this, EventArgs.Empty);
}
