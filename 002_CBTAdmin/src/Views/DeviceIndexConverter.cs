/*
 * Multi-binding converter that turns an item's position in a collection into a display number,
 * offset by a start index and returned as a string.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;

namespace CBT.Admin.Views;

public class DeviceIndexConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Expects the start index as an int, then the item, then the collection; fewer than three
        // values or a non-int first value fall through to "1".
        if (values != null && values.Length >= 3 && values[0] is int startIndex)
        {
            if (values[1] != null)
            {
                // IList is tested first, and its IndexOf uses each element's Equals, while the
                // IEnumerable loop below compares with == on object, which is reference equality.
                // Example: start 1 with the item at position 2 gives "3".
                if (values[2] is System.Collections.IList ilist)
                {
                    int index = ilist.IndexOf(values[1]);
                    if (index >= 0)
                    {
                        return (startIndex + index).ToString();
                    }
                }
                else if (values[2] is System.Collections.IEnumerable ienum)
                {
                    int index = 0;
                    foreach (var item in ienum)
                    {
                        if (item == values[1])
                        {
                            return (startIndex + index).ToString();
                        }
                        index++;
                    }
                }
            }
        }
        // A null item, a missing item or an unsupported collection all show as "1".
        return "1"; // Default
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
