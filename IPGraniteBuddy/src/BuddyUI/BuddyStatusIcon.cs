/*
 * Maps each status icon value to a WPF pack URI of a bundled image, and exposes that mapping to
 * bindings through a converter that casts the bound value to the icon enum.
 */
using System;

namespace BuddyUI
{
    public static class BuddyStatusIcon
    {
        public enum Icons
        {
            Empty = 0,
            Ok,
            Busy,
            Warning,
            Error,
            Info,
        }

        /// <summary>
        /// Empty, and any value outside the named cases, matches no case and returns null, so a
        /// bound image shows nothing.
        /// </summary>
        public static string GetIconSource( Icons icon )
        {
            string uri = null;
            switch ( icon )
            {
            case Icons.Ok:
                uri = "pack://application:,,,/Resources/Status_Ok.png";
                break;
            case Icons.Busy:
                uri = "pack://application:,,,/Resources/Status_Busy.png";
                break;
            case Icons.Warning:
                uri = "pack://application:,,,/Resources/Status_Warning.png";
                break;
            case Icons.Error:
                uri = "pack://application:,,,/Resources/Status_Error.png";
                break;
            case Icons.Info:
                uri = "pack://application:,,,/Resources/Status_Info.png";
                break;
            }
            return uri;
        }
    }

    public sealed class StatusIconConverter : BuddyValueConverter
    {
        public override object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            // The unboxing cast throws when value is null or of another boxed type.
            return BuddyStatusIcon.GetIconSource( (BuddyStatusIcon.Icons)value );
        }
    }
}
