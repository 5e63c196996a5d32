/*
 * Turns an array of health-check flags into a Visibility for a hint. With a parameter it shows the
 * hint only when that one check's flag is set; without one it shows it when any flag is set.
 */
using BuddyOperation;
using System;
using System.Globalization;
using System.Windows;

namespace BuddyUI
{
    public sealed class HintConverter : BuddyValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) { return Visibility.Collapsed; }

            if (parameter != null)
            {
                // The parameter is cast to its HealthCheckIDs value and used as the array index.
                if (((bool[])value)[(int)(HealthCheck.HealthCheckIDs)parameter])
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
            else
            {
                bool hint = false;

                // Loops once per HealthCheckIDs name, so the array needs at least that many
                // entries.
                for (int i = 0; i < Enum.GetNames(typeof(HealthCheck.HealthCheckIDs)).Length; i++)
                {
                    hint |= ((bool[])value)[i];
                }

                if (hint)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
    }
}
