// Stand-in for the WPF-UI package: a text box with a drop-down of suggestions.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args);

public class AutoSuggestBoxTextChangedEventArgs(string text) : EventArgs
{
    public string Text { get; } = text;
}

public class AutoSuggestBoxSuggestionChosenEventArgs(object selectedItem) : EventArgs
{
    public object SelectedItem { get; } = selectedItem;
}

/// <summary>
/// A text box whose <see cref="OriginalItemsSource"/> drops down under it while it has items and
/// the box has focus. Up and Down move through the suggestions, Enter or a click chooses one,
/// Escape closes the drop-down.
/// </summary>
public class AutoSuggestBox : Control
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(AutoSuggestBox),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((AutoSuggestBox)d).OnTextChanged((string)e.NewValue)));
    public static readonly DependencyProperty OriginalItemsSourceProperty = DependencyProperty.Register(nameof(OriginalItemsSource), typeof(IList), typeof(AutoSuggestBox),
        new FrameworkPropertyMetadata(null, (d, _) => ((AutoSuggestBox)d).ShowSuggestions()));

    private readonly System.Windows.Controls.TextBox _box = new();
    private readonly ListBox _list = new();
    private readonly Popup _popup;
    private readonly Grid _root = new();

    static AutoSuggestBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(AutoSuggestBox), new FrameworkPropertyMetadata(typeof(AutoSuggestBox)));
    }

    public AutoSuggestBox()
    {
        _popup = new Popup { Child = _list, PlacementTarget = _box, Placement = PlacementMode.Bottom, StaysOpen = false };
        _box.TextChanged += (_, _) => Text = _box.Text;
        _box.PreviewKeyDown += OnBoxKeyDown;
        _list.PreviewMouseLeftButtonUp += (_, _) => Choose();
        _root.Children.Add(_box);
        _root.Children.Add(_popup);
        AddVisualChild(_root);
    }

    public event TypedEventHandler<AutoSuggestBox, AutoSuggestBoxTextChangedEventArgs>? TextChanged;
    public event TypedEventHandler<AutoSuggestBox, AutoSuggestBoxSuggestionChosenEventArgs>? SuggestionChosen;

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public IList? OriginalItemsSource { get => (IList?)GetValue(OriginalItemsSourceProperty); set => SetValue(OriginalItemsSourceProperty, value); }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _root;
    protected override Size MeasureOverride(Size constraint) { _root.Measure(constraint); return _root.DesiredSize; }
    protected override Size ArrangeOverride(Size arrangeBounds) { _root.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this))
            _box.Focus();
    }

    private void OnTextChanged(string text)
    {
        if (_box.Text != text)
            _box.Text = text;
        TextChanged?.Invoke(this, new AutoSuggestBoxTextChangedEventArgs(text));
    }

    private void ShowSuggestions()
    {
        _list.ItemsSource = OriginalItemsSource;
        _list.MinWidth = _box.ActualWidth;
        _popup.IsOpen = OriginalItemsSource is { Count: > 0 } && _box.IsKeyboardFocusWithin;
    }

    private void OnBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (!_popup.IsOpen)
            return;
        e.Handled = true;
        if (e.Key == Key.Down)
            _list.SelectedIndex = Math.Min(_list.SelectedIndex + 1, _list.Items.Count - 1);
        else if (e.Key == Key.Up)
            _list.SelectedIndex = Math.Max(_list.SelectedIndex - 1, 0);
        else if (e.Key == Key.Enter)
            Choose();
        else if (e.Key == Key.Escape)
            _popup.IsOpen = false;
        else
            e.Handled = false;
    }

    private void Choose()
    {
        if (_list.SelectedItem is not { } item)
            return;
        _popup.IsOpen = false;
        SuggestionChosen?.Invoke(this, new AutoSuggestBoxSuggestionChosenEventArgs(item));
    }
}
