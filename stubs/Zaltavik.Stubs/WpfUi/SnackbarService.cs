// Stand-in for the WPF-UI package: shows short messages in a snackbar presenter.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>
/// Shows one message at a time in its presenter: a new one replaces the shown one, and each is
/// removed when its timeout ends unless replaced. All appearances are drawn alike.
/// </summary>
public class SnackbarService
{
    private SnackbarPresenter? _presenter;

    public void SetSnackbarPresenter(SnackbarPresenter contentPresenter) => _presenter = contentPresenter;

    /// <summary>Shows nothing before a presenter is set.</summary>
    public void Show(string title, string message, ControlAppearance appearance, object? icon, TimeSpan timeout)
    {
        if (_presenter is not { } presenter)
            return;
        var text = new TextBlock { Text = string.IsNullOrEmpty(message) ? title : title + "\n" + message, TextWrapping = TextWrapping.Wrap };
        var snackbar = new Border
        {
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { new ContentPresenter { Content = icon, Margin = new Thickness(0, 0, 10, 0) }, text } },
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(12),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        snackbar.SetResourceReference(Border.BackgroundProperty, "SolidBackgroundFillColorSecondaryBrush");
        snackbar.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        presenter.Content = snackbar;
        var timer = new DispatcherTimer { Interval = timeout };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (ReferenceEquals(presenter.Content, snackbar))
                presenter.Content = null;
        };
        timer.Start();
    }
}
