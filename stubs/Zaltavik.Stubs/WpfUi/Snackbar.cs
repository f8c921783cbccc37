// Stand-in for the WPF-UI package: the snackbar host element.
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>The place in a window where <see cref="Wpf.Ui.SnackbarService"/> shows its messages.</summary>
public class SnackbarPresenter : ContentControl
{
}
