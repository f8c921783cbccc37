// Stand-in for the WPF-UI package: the converter the App's XAML reaches through x:Static.
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Wpf.Ui.Converters;

/// <summary>True shows, anything else collapses.</summary>
public class BooleanToVisibilityConverter : IValueConverter
{
    public static BooleanToVisibilityConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility.Visible;
}
