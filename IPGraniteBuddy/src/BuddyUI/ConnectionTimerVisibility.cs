using System;
using System.Globalization;
using System.Windows;

namespace BuddyUI
{
    public sealed class ConnectionTimerConverter : BuddyValueConverter
    {
        /// <summary>
        /// Only exactly zero hides; any other duration, negative included, shows. A null or
        /// non-TimeSpan value throws on unboxing.
        /// </summary>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // If we are at TimeSpan.Zero set Collapsed to hide icon and label else show icon and label by setting Visible
            return ((TimeSpan)value).Equals(TimeSpan.Zero) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
