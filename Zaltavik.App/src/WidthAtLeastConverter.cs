/*
 * Yields true when a bound width is at least the number given as the converter parameter, for
 * example width 640 with "600" gives true.
 */
using System.Globalization;
using System.Windows.Data;

namespace Zaltavik.App;

public sealed class WidthAtLeastConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not double width || parameter is not string text)
            return false;

        // Invariant culture reads "600.5" the same under any UI culture; an unparsable parameter
        // gives false.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var min) && width >= min;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
