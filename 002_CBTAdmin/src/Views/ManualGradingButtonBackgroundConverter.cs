using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace CBT.Admin.Views;

/// <summary>
/// Converts an IsGraded boolean value to a background color brush.
/// IsGraded = true → Blue (#2563EB)
/// IsGraded = false → Orange (#FB923C)
/// </summary>
public class ManualGradingButtonBackgroundConverter : IValueConverter
{
    /// <summary>
    /// Color for graded items (blue)
    /// </summary>
    public Brush GradedBrush { get; set; } = CreateBrush("#2563EB");
    
    /// <summary>
    /// Color for ungraded items (orange)
    /// </summary>
    public Brush UngradedBrush { get; set; } = CreateBrush("#FB923C");
    
    /// <summary>
    /// Frozen brushes are read-only and can be shared by every converter instance and across
    /// threads.
    /// </summary>
    private static SolidColorBrush CreateBrush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
    
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // IsGraded = true means graded (should show blue)
        // IsGraded = false means not graded (should show orange)
        bool isGraded = value is bool b && b;
        return !isGraded ? UngradedBrush : GradedBrush;
    }
    
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
