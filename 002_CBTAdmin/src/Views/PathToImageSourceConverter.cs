using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace CBT.Admin.Views
{
    /// <summary>
    /// Loads an image from a file path and returns a BitmapImage. Returns null if invalid or error.
    /// </summary>
    public class PathToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string path && !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // An absolute Uri needs a rooted path. A relative path makes the Uri
                    // constructor throw, which the catch below turns into null.
                    bmp.UriSource = new Uri(path, UriKind.Absolute);
                    // OnLoad reads the whole file during EndInit, so the file is not left open
                    // afterwards. Freezing then lets the bitmap be used from other threads.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
                catch
                {
                    // If any error occurs loading, return null (so binding shows nothing)
                    return null;
                }
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
