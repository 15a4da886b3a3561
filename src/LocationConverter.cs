/*
 * Binding converter that turns a domain Location into a MAUI sensor location for the view; other
 * values and every reverse conversion yield null.
 */
using System;
using System.Globalization;

namespace SolmeTix.Maps.Maui.Yandex;

public class LocationConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Location point)
            return point.ToPosition();

        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return null;
    }
}
