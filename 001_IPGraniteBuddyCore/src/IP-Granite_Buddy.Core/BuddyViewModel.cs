using System.ComponentModel;

namespace BuddyUI
{
    public abstract class BuddyViewModel : BuddyPropertyChangedEvent, INotifyPropertyChanged
    {
        protected void setProperty<T>( ref T prop, T value, string prop_name )
        {
            if ( prop == null || prop.Equals( value ) == false )
            {
                prop = value;
                onPropertyChanged( prop_name );
            }
        }
    }
}
