/*
 * Maps a connectivity status to an icon URI for binding, with busy, ok and error each getting
 * their own icon.
 */
using System;
using static BuddyData.Connection;

namespace BuddyUI
{
    public sealed class ConnectivityStatusConverter : BuddyValueConverter
    {
        public override object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            string uri = null;
            var status = (ConnectivityStatuses)value;
            switch ( status )
            {
            // None asks for the Empty icon, which GetIconSource maps to null, so no image is
            // shown; unlisted values also return null.
            case ConnectivityStatuses.None:
                uri = BuddyStatusIcon.GetIconSource( BuddyStatusIcon.Icons.Empty );
                break;
            case ConnectivityStatuses.Busy:
                uri = BuddyStatusIcon.GetIconSource( BuddyStatusIcon.Icons.Busy );
                break;
            case ConnectivityStatuses.Ok:
                uri = BuddyStatusIcon.GetIconSource( BuddyStatusIcon.Icons.Ok );
                break;
            case ConnectivityStatuses.Error:
                uri = BuddyStatusIcon.GetIconSource( BuddyStatusIcon.Icons.Error );
                break;
            }
            return uri;
        }
    }
}
