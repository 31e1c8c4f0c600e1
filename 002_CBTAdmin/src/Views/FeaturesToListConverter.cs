/*
 * Turns a comma-separated string into a list of trimmed, non-blank entries for one-way binding; a
 * null, non-string or blank value yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace CBT.Admin.Views;

/// <summary>
/// Converter to convert comma-separated features string to a list of strings
/// </summary>
public class FeaturesToListConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string features && !string.IsNullOrWhiteSpace(features))
        {
            // For example, "Exams, Reports,, ,Users" becomes [Exams, Reports, Users]; the
            // space-only entry survives the split and is dropped by the filter after trimming.
            return features.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(f => f.Trim())
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .ToList();
        }
        return new List<string>();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
