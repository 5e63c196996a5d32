/*
 * Base for one-way converters: subclasses supply only Convert, and ConvertBack throws
 * NotSupportedException, so any binding that pushes a value back fails.
 */
using System;
using System.Windows.Data;

namespace BuddyUI
{
    public abstract class BuddyValueConverter : IValueConverter
    {
        public abstract object Convert( object value, Type targetType, object parameter,
                                          System.Globalization.CultureInfo culture );

        public virtual object ConvertBack( object value, Type targetType,
                                             object parameter, System.Globalization.CultureInfo culture )
        {
            throw new NotSupportedException();
        }
    }
}
