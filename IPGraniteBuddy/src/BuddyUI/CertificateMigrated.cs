using System;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

using BuddyData.PKI;

namespace BuddyUI {
/// <summary>
/// Converts a migrated certificate without an issuer into a visible state.
/// </summary>
public sealed class CertificateMigratedConverter : BuddyValueConverter {
    /// <summary>
    /// Convert a certificate to a visibility value.
    /// </summary>
    public override object Convert ( object value, Type targetType, object parameter, CultureInfo culture ) {
        // The exact type is compared, so null, other types and any subclass of BuddyCertificate
        // all end up Collapsed.
        if ( value != null && value.GetType() == typeof( BuddyCertificate ) ) {
            BuddyCertificate certificate = (BuddyCertificate)value;
            // Only a migrated certificate with no issuer is shown.
            if ( certificate.Migrated && certificate.Issuer == null ) {
                return Visibility.Visible;
            }
        }

        return Visibility.Collapsed;
    }
}

}
