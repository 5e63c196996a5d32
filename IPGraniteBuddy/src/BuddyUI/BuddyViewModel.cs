/*
 * Gives view models a setProperty helper that stores a value and raises change notification.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BuddyUI
{
    public abstract class BuddyViewModel : BuddyPropertyChangedEvent, INotifyPropertyChanged
    {
        protected void setProperty<T>( ref T prop, T value, [CallerMemberName] string prop_name = null )
        {
            // A null current value always stores and notifies, even when the new value is also
            // null; otherwise Equals decides.
            if ( prop == null || prop.Equals( value ) == false )
            {
                prop = value;
                onPropertyChanged( prop_name );
            }
        }
    }
}
