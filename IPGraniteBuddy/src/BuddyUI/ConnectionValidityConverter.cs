/*
 * Maps a connection validity value to the info, error or ok icon URI for display.
 */
using System;
using static BuddyData.Connection;

namespace BuddyUI
{
    public sealed class ConnectionValidityConverter : BuddyValueConverter
    {
        public override object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            string uri = null;
            var status = (ValidityFlags)value;
            // Any value other than these three exactly matches no case and returns null, so the
            // bound image stays empty.
            switch ( status )
            {
            case ValidityFlags.Info:
                uri = BuddyStatusIcon.GetIconSource( BuddyStatusIcon.Icons.Info );
                break;
            case ValidityFlags.Error:
                uri = BuddyStatusIcon.GetIconSource( BuddyStatusIcon.Icons.Error );
                break;
            case ValidityFlags.Ok:
                uri = BuddyStatusIcon.GetIconSource( BuddyStatusIcon.Icons.Ok );
                break;
            }
            return uri;
        }
    }
}
