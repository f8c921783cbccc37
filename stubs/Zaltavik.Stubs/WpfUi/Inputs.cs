// Stand-in for the WPF-UI package: the input controls, each a plain WPF control with the
// properties the App sets. Icons, appearance and placeholders are kept but not drawn.
using System.Globalization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(object), typeof(Button));
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new FrameworkPropertyMetadata(ControlAppearance.Secondary));

    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public ControlAppearance Appearance { get => (ControlAppearance)GetValue(AppearanceProperty); set => SetValue(AppearanceProperty, value); }
}

public class ToggleSwitch : ToggleButton
{
}

public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox));
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(object), typeof(TextBox));

    public string? PlaceholderText { get => (string?)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }
    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
}

/// <summary>
/// A text box for a number. Value shows as text; typed text is read back, clamped to
/// Minimum..Maximum, when focus leaves or Enter is pressed. Empty text gives a null Value.
/// </summary>
public class NumberBox : TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double?), typeof(NumberBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((NumberBox)d).ShowValue()));
    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumberBox),
        new FrameworkPropertyMetadata(double.MinValue));
    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumberBox),
        new FrameworkPropertyMetadata(double.MaxValue));

    public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        ReadValue();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Enter)
            ReadValue();
    }

    private void ReadValue()
    {
        if (string.IsNullOrWhiteSpace(Text))
            Value = null;
        else if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var number))
            Value = Math.Clamp(number, Minimum, Maximum);
        // Unreadable text, or a value that did not change, is replaced by the current value.
        ShowValue();
    }

    private void ShowValue() => Text = Value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
}
