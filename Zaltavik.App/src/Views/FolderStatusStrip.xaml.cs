/*
 * Builds the status strip from its XAML markup when constructed, with no further setup in this
 * code.
 */
using System.Windows.Controls;

namespace Zaltavik.App.Views;

public partial class FolderStatusStrip : UserControl
{
    public FolderStatusStrip() => this.InitializeComponent();
}
