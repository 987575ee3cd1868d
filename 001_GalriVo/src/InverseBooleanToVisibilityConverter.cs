/*
 * Binding converter that inverts bool-to-visibility: true collapses the element, while false, null
 * or any non-bool shows it; ConvertBack maps every non-Visible value to true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GalriVo;

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility visibility && visibility != Visibility.Visible;
}
