using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CBT.Admin.Views
{
    /// <summary>
    /// Converts integer to Visibility (returns Visible when value == -1)
    /// </summary>
    public class IntToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Anything that is not an int, including null, always gives Collapsed, even with
        /// "Inverse", so Inverse never makes a missing value visible.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int intValue)
            {
                // -1 is the same sentinel that IsCurrentPageConverter treats as the ellipsis
                // entry.
                var isNegativeOne = intValue == -1;
                // If parameter is "Inverse", reverse the logic
                if (parameter?.ToString() == "Inverse")
                {
                    return isNegativeOne ? Visibility.Collapsed : Visibility.Visible;
                }
                return isNegativeOne ? Visibility.Visible : Visibility.Collapsed;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Converts two integers to boolean for checking if they are equal and current page (not ellipsis)
    /// </summary>
    public class IsCurrentPageConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // This needs exactly two boxed ints. Any other count, or a non-int such as
            // DependencyProperty.UnsetValue while bindings are still resolving, gives false.
            if (values != null && values.Length == 2 &&
                values[0] is int pageNumber && values[1] is int currentPage)
            {
                // Return true only if page numbers match AND it's not the ellipsis (-1)
                return pageNumber == currentPage && pageNumber != -1;
            }
            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Converts null/empty to a boolean (true when a value is present, for empty state display)
    /// </summary>
    public class NullToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string str)
            {
                // Whitespace-only text counts as empty, so "  " gives false.
                return !string.IsNullOrWhiteSpace(str);
            }
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
