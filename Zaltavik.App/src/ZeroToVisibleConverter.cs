/*
 * Lets an empty-state element show only when a bound count is zero.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Zaltavik.App;

/// <summary>Maps a zero count to Visible, anything else to Collapsed.</summary>
public sealed class ZeroToVisibleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed int zero matches, so a long or double zero yields Collapsed.
        return value is 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
