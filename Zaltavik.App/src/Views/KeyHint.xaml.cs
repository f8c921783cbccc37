/*
 * Shows a key caption beside a text label. Each string dependency property copies its new value
 * into a named text element from the control's markup, so both bindings and direct assignment
 * update what is displayed.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zaltavik.App.Views;

public partial class KeyHint : UserControl
{
    public KeyHint()
    {
        InitializeComponent();
    }

    public string Key
    {
        get => (string)GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    /// <summary>
    /// The callback runs only on a real change, so with the empty-string default the text element
    /// keeps its markup text until a value is set.
    /// </summary>
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.Register(nameof(Key), typeof(string), typeof(KeyHint),
            new PropertyMetadata(string.Empty, (d, e) => ((KeyHint)d).KeyText.Text = (string)e.NewValue!));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(KeyHint),
            new PropertyMetadata(string.Empty, (d, e) => ((KeyHint)d).LabelText.Text = (string)e.NewValue!));
}
