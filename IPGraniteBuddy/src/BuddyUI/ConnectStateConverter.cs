using System;
using System.Globalization;

namespace BuddyUI
{
    /// <summary>
    /// The label flips as soon as a transition starts: "Disconnect" while connecting, "Connect"
    /// while disconnecting.
    /// </summary>
    public sealed class ConnectStateConverter : BuddyValueConverter
    {
        /// <summary>
        /// converter method to return the appropriate bool value which is then used in the UI to disable the button is for profile changes
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // if a bool is requested then set 'Enable / "Disable" buttons'.
            if (targetType == typeof(bool))
            {
                // only when we are disconnected enable ui - otherwise "Disable" buttons with gray color
                return (ApplicationContext.ConnectStates)value == ApplicationContext.ConnectStates.Disconnected;
            }

            // otherwise set the "connect / Disconnect" button.
            switch ((ApplicationContext.ConnectStates)value)
            {
                // BusyDisconnecting already shows the label of the state being reached.
                case ApplicationContext.ConnectStates.Disconnected:
                case ApplicationContext.ConnectStates.BusyDisconnecting:
                    return "Connect";
                // BusyConnecting already shows "Disconnect", matching the state being reached.
                case ApplicationContext.ConnectStates.BusyConnecting:
                case ApplicationContext.ConnectStates.Connected:
                    return "Disconnect";
                // Any state not listed above yields a null label.
                default:
                    // should never reach here
                    return null;
            }
        }
    }
}
