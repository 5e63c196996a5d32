/*
 * Turns a certificate status into a status icon URI: OK shows the ok icon, partial migration the
 * info icon, a warning the warning icon, and missing, expired or no-trust-anchor statuses the
 * error icon.
 */
using System;
using BuddyData.PKI;

namespace BuddyUI
{
    public sealed class CertificateStatusConverter : BuddyValueConverter
    {
        public override object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            string uri;
            // The unboxing cast throws if the bound value is null or of a different type.
            var status = (CertificateOperations.CertificateStatuses)value;

            switch ( status )
            {
            case CertificateOperations.CertificateStatuses.OK:
                uri = BuddyStatusIcon.GetIconSource( BuddyStatusIcon.Icons.Ok );
                break;

            case CertificateOperations.CertificateStatuses.PartiallyMigrated:
                uri = BuddyStatusIcon.GetIconSource( BuddyStatusIcon.Icons.Info );
                break;

            case CertificateOperations.CertificateStatuses.Warn:
                uri = BuddyStatusIcon.GetIconSource( BuddyStatusIcon.Icons.Warning );
                break;

            case CertificateOperations.CertificateStatuses.Missing:
            case CertificateOperations.CertificateStatuses.Expired:
            case CertificateOperations.CertificateStatuses.NoTrustAnchor:
                uri = BuddyStatusIcon.GetIconSource( BuddyStatusIcon.Icons.Error );
                break;

            // Any other status value also gets the error icon, so an unrecognised status is never
            // shown as ok.
            default:
                uri = BuddyStatusIcon.GetIconSource( BuddyStatusIcon.Icons.Error );
                break;
            }

            return uri;
        }
    }
}
