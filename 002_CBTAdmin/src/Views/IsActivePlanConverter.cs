/*
 * Multi-binding converter that returns true only when the first two bound values are both ints and
 * equal, and false otherwise; converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CBT.Admin.Views;

/// <summary>
/// Converter to compare CurrentPlanId with a plan's Id for highlighting the active plan
/// </summary>
public class IsActivePlanConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values != null && values.Length >= 2)
        {
            // The as int? casts give null for values of any other type, such as a long, so those
            // never match.
            var currentPlanId = values[0] as int?;
            var planId = values[1] as int?;
            
            if (currentPlanId.HasValue && planId.HasValue)
            {
                return currentPlanId.Value == planId.Value;
            }
        }
        return false;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
