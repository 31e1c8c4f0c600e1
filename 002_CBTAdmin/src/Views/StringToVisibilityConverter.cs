/*
 * Value converter that maps strings and nulls to Visibility; a converter parameter of "Inverse",
 * in any letter case, flips the result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CBT.Admin.Views;

public class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool inverse = parameter?.ToString()?.Equals("Inverse", StringComparison.OrdinalIgnoreCase) == true;
        
        // Without Inverse, null, empty or whitespace text gives Visible and any other text gives
        // Collapsed; with Inverse, "abc" gives Visible and " " gives Collapsed.
        if (value is string str)
        {
            bool isNullOrEmpty = string.IsNullOrWhiteSpace(str);
            return inverse
                ? (!isNullOrEmpty ? Visibility.Visible : Visibility.Collapsed)
                : (isNullOrEmpty ? Visibility.Visible : Visibility.Collapsed);
        }
        
        // Values that are not strings are judged only by null: null behaves like empty text, and
        // any other object behaves like non-empty text.
        return value == null
            ? (inverse ? Visibility.Collapsed : Visibility.Visible)
            : (inverse ? Visibility.Visible : Visibility.Collapsed);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
