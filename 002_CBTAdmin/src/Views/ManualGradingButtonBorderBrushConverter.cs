using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace CBT.Admin.Views;

/// <summary>
/// Converts an IsGraded boolean value to a border brush color when selected.
/// IsGraded = true → Transparent (matches background)
/// IsGraded = false → Orange (#FB923C)
/// </summary>
public class ManualGradingButtonBorderBrushConverter : IValueConverter
{
    /// <summary>
    /// Border color for graded items when selected (transparent, matches background)
    /// </summary>
    public Brush GradedBrush { get; set; } = Brushes.Transparent;
    
    /// <summary>
    /// Border color for ungraded items when selected (orange)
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
        // Null or any non-bool value counts as not graded, so the ungraded brush is used.
        bool isGraded = value is bool b && b;
        return !isGraded ? UngradedBrush : GradedBrush;
    }
    
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
