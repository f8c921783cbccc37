// Stand-in for the WPF-UI package: cards, the info bar and the title bar, with plain templates
// built in code.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>A row showing an icon and a header on the left and its content on the right.</summary>
public class CardControl : ContentControl
{
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(object), typeof(CardControl));
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(object), typeof(CardControl));

    private static readonly ControlTemplate Look;

    static CardControl()
    {
        var icon = Templates.Presenter(IconProperty);
        icon.SetValue(MarginProperty, new Thickness(0, 0, 12, 0));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(DockPanel.DockProperty, Dock.Right);
        Look = Templates.Frame(typeof(CardControl), icon, content, Templates.Presenter(HeaderProperty));
    }

    public CardControl()
    {
        Template = Look;
    }

    public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
}

public class CardExpander : Expander
{
}

/// <summary>A message strip shown while IsOpen is true; its close button, shown when IsClosable, sets IsOpen to false.</summary>
public class InfoBar : Control
{
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(InfoBar),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((InfoBar)d).Visibility = e.NewValue is true ? Visibility.Visible : Visibility.Collapsed));
    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(nameof(Message), typeof(string), typeof(InfoBar));
    public static readonly DependencyProperty SeverityProperty = DependencyProperty.Register(nameof(Severity), typeof(InfoBarSeverity), typeof(InfoBar));
    public static readonly DependencyProperty IsClosableProperty = DependencyProperty.Register(nameof(IsClosable), typeof(bool), typeof(InfoBar),
        new FrameworkPropertyMetadata(true));

    private static readonly ControlTemplate Look;

    static InfoBar()
    {
        var close = new FrameworkElementFactory(typeof(System.Windows.Controls.Button));
        close.SetValue(ContentControl.ContentProperty, "\u2715");
        close.SetValue(DockPanel.DockProperty, Dock.Right);
        close.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(IsClosable))
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
            Converter = new BooleanToVisibilityConverter(),
        });
        var message = new FrameworkElementFactory(typeof(TextBlock));
        message.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(MessageProperty));
        message.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        Look = Templates.Frame(typeof(InfoBar), close, message);
        // The only button in the template is the close button.
        EventManager.RegisterClassHandler(typeof(InfoBar), ButtonBase.ClickEvent,
            new RoutedEventHandler((sender, _) => ((InfoBar)sender).IsOpen = false));
    }

    public InfoBar()
    {
        Template = Look;
        Visibility = Visibility.Collapsed;
    }

    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public string? Message { get => (string?)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
    public InfoBarSeverity Severity { get => (InfoBarSeverity)GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }
    public bool IsClosable { get => (bool)GetValue(IsClosableProperty); set => SetValue(IsClosableProperty, value); }
}

/// <summary>
/// A strip showing the window title; dragging it moves the window. The stand-in keeps the system
/// caption, so the Show* flags are kept but draw no buttons of their own.
/// </summary>
public class TitleBar : Control
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar));
    public static readonly DependencyProperty ShowMinimizeProperty = Flag(nameof(ShowMinimize));
    public static readonly DependencyProperty ShowMaximizeProperty = Flag(nameof(ShowMaximize));
    public static readonly DependencyProperty ShowCloseProperty = Flag(nameof(ShowClose));

    private static readonly ControlTemplate Look;

    static TitleBar()
    {
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(TitleProperty));
        Look = Templates.Frame(typeof(TitleBar), title);
    }

    public TitleBar()
    {
        Template = Look;
    }

    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public bool ShowMinimize { get => (bool)GetValue(ShowMinimizeProperty); set => SetValue(ShowMinimizeProperty, value); }
    public bool ShowMaximize { get => (bool)GetValue(ShowMaximizeProperty); set => SetValue(ShowMaximizeProperty, value); }
    public bool ShowClose { get => (bool)GetValue(ShowCloseProperty); set => SetValue(ShowCloseProperty, value); }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Window.GetWindow(this)?.DragMove();
    }

    private static DependencyProperty Flag(string name)
        => DependencyProperty.Register(name, typeof(bool), typeof(TitleBar), new FrameworkPropertyMetadata(true));
}

internal static class Templates
{
    public static FrameworkElementFactory Presenter(DependencyProperty source)
    {
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(source));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        return presenter;
    }

    /// <summary>A template of a padded, outlined border around a dock panel of <paramref name="children"/>.</summary>
    public static ControlTemplate Frame(Type type, params FrameworkElementFactory[] children)
    {
        var dock = new FrameworkElementFactory(typeof(DockPanel));
        foreach (var child in children)
            dock.AppendChild(child);
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.PaddingProperty, new Thickness(12, 8, 12, 8));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        border.AppendChild(dock);
        return new ControlTemplate(type) { VisualTree = border };
    }
}
