using System.ComponentModel;

namespace BuddyUI
{
    /// <summary>
    /// Base of the models and view models that tell their bindings of property changes.
    /// </summary>
    public abstract class BuddyPropertyChangedEvent : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void onPropertyChanged( string prop_name )
        {
            // Does nothing without subscribers; the handler is read once before the call.
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( prop_name ) );
        }
    }
}
