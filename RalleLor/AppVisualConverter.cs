using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace RalleLor
{
    /// <summary>
    /// Turns the full path of a program into what the UI shows of it: parameter "NAME" gives the
    /// description from the file's version information, "ICON" gives the file's icon as an
    /// ImageSource. Either is null when the file is missing or has none.
    /// </summary>
    public class AppVisualConverter : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string? path = value as string;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            switch (parameter as string)
            {
                case "NAME":
                    string? description = FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim();
                    return string.IsNullOrEmpty(description) ? null : description;

                case "ICON":
                    using (Icon? icon = Icon.ExtractAssociatedIcon(path))
                    {
                        if (icon == null) return null;
                        BitmapSource source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        source.Freeze();
                        return source;
                    }

                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
