/*
 * Holds one process-wide connection state object, reached through Instance, that other code writes
 * into and listens to. Each setter or method raises its own event, carrying the new value boxed in
 * ApplicationContextEventArgs.new_value. Most setters raise their event only when the value
 * actually changes. ConnectState drives the rest: entering Connected records a start time and
 * starts a System.Threading.Timer that reports the elapsed time each second. Entering Disconnected
 * stops the timer and clears the connection index, assigned IP and cipher name without raising
 * their events. Events run on the caller's thread, or on a thread-pool thread for the timer.
 */
using System;
using System.Threading;
using BuddyData;

namespace BuddyUI
{
  // ==============================================================================================================
  //                                                 ApplicationContext
  // ==============================================================================================================
  public sealed class ApplicationContext : IDisposable
  {
    // =======================================================================================================
    //                                                 definition
    // =======================================================================================================

    public class ApplicationContextEventArgs : EventArgs
    {
      /// <summary>
      /// Typed as Object, so each handler must cast it back to what its event sends: ConnectStates,
      /// int, ConnectStatuses, a tuple, BalloonInfo, string, bool, ConnectionToken or TimeSpan.
      /// </summary>
      public Object new_value;
    } // ApplicationContextEventArgs

    // ============================================================================================
    // ConnectStatuses
    // ============================================================================================

    public class ConnectStatuses : BuddyPropertyChangedEvent
    {
      private string status = "";
      public string Status
      {
        get
        {
          return status;
        }
        set
        {
          status = value;
          // Calls onPropertyChanged on every set, with no equality check. Changing Status or Icon
          // this way does not raise ConnectStatusEvent, which fires only when the whole object is
          // replaced.
          onPropertyChanged("Status");
        }
      }
      private BuddyStatusIcon.Icons icon;
      public BuddyStatusIcon.Icons Icon
      {
        get
        {
          return icon;
        }
        set
        {
          icon = value;
          onPropertyChanged("Icon");
        }
      }
    } // ConnectStatuses

    // ============================================================================================
    // BalloonInfo
    // ============================================================================================

    public class BalloonInfo
    {
      /// <summary>
      /// These fields are only carried to NewBalloonEvent handlers through NewBalloon; this class
      /// does nothing with them itself.
      /// </summary>
      public string title;
      public string message;
      public BuddyStatusIcon.Icons icon;
    } // BalloonInfo

    /// <summary>
    /// Only Connected and Disconnected trigger side effects in the ConnectState setter; the Busy
    /// states just raise the event and leave any running timer alone.
    /// </summary>
    public enum ConnectStates { Disconnected, BusyConnecting, Connected, BusyDisconnecting };



    // =======================================================================================================
    //                                               singleton instance
    // =======================================================================================================
    #region singleton
    private static readonly ApplicationContext instance = new ApplicationContext();

    public static ApplicationContext Instance 
    { 
      get
      {
        return instance;
      } // getter
    }
    #endregion singleton


    // =======================================================================================================
    // ConnectState
    // =======================================================================================================

    #region ConnectState event declaration
    public event EventHandler<ApplicationContextEventArgs> ConnectStateEvent;
    #endregion ConnectState event declaration

    private ConnectStates connect_state = ConnectStates.Disconnected;

    public ConnectStates ConnectState 
    { 
      get
      {
        return connect_state;
      } // getter
      set
      {
        // Same-value writes are ignored, so setting Connected again neither resets the start time
        // nor restarts the timer.
        if (connect_state != value)
        {
          connect_state = value;
          if (connect_state == ConnectStates.Connected)
          {
            // The start time is set before the timer exists, so the first tick measures from now.
            // The old timer is disposed first, so an earlier timer does not keep ticking alongside
            // the new one.
            connection_start_time = DateTime.Now;
            ConnectionTimer?.Dispose();
            // The due time is 50 ms and the period is 1000 ms, so the elapsed time is reported
            // just after connecting and then about once a second.
            ConnectionTimer = new Timer(connectionTimerTick, null, 50, 1000);
          }
          else if (connect_state == ConnectStates.Disconnected)
          {
            ConnectionTimer?.Dispose();
            // Backing fields are written directly, bypassing their setters, so
            // ConnectionIndexEvent, ConnectAssignedIPEvent and ConnectCipherNameEvent are not
            // raised. The AssignedIP and CipherName setters would also refuse the empty string.
            connection_index = -1;
            assigned_ip = "";
            cipher_name = "";
          }
          // Raised after the timer and field updates, so on Disconnected the handlers already see
          // the cleared values.
          ConnectStateEvent?.Invoke(this, new ApplicationContextEventArgs { new_value = connect_state });
        } // new value
      } // setter
    } // ConnectState


    // =======================================================================================================
    // connection_index
    // =======================================================================================================

    #region connection_index event declaration
    public event EventHandler<ApplicationContextEventArgs> ConnectionIndexEvent;
    #endregion connection_index event declaration

    /// <summary>
    /// -1 means there is no connection index. It returns to -1 whenever the state becomes
    /// Disconnected, or when ConnectStatus is replaced while disconnected.
    /// </summary>
    private int connection_index = -1;

    public int ConnectionIndex 
    { 
      get
      {
        return connection_index;
      } // getter
      set
      {
        if (connection_index != value)
        {
          connection_index = value;
          ConnectionIndexEvent?.Invoke(this, new ApplicationContextEventArgs { new_value = connection_index });
        } // new value
      } // setter
    } // connection_index


    // ==========================================================================================================
    // connect status
    // ==========================================================================================================

    #region ConnectStatus event declaration
    public event EventHandler<ApplicationContextEventArgs> ConnectStatusEvent;
    #endregion ConnectStatus event declaration

    private ConnectStatuses connect_status = new ConnectStatuses();

    public ConnectStatuses ConnectStatus  
    { 
      get
      {
        return connect_status;
      } // getter
      set
      {
        // Compared by reference, so assigning a different ConnectStatuses object with the same
        // text and icon still raises the event.
        if (!Object.ReferenceEquals(connect_status, value))
        {
          connect_status = value;
          // When already disconnected, a new status also clears the index, IP and cipher name
          // directly, again without raising their events.
          if (connect_state == ConnectStates.Disconnected)
          {
            connection_index = -1;
            assigned_ip = "";
            cipher_name = "";
          }
          ConnectStatusEvent?.Invoke(this, new ApplicationContextEventArgs { new_value = connect_status });
        } // new value
      } // setter
    } // ConnectStatus


    // =======================================================================================================
    // ByteCountsUpdate
    // =======================================================================================================

    #region ByteCountsUpdate event declaration
    public event EventHandler<ApplicationContextEventArgs> ByteCountsUpdateEvent;
    #endregion ByteCountsUpdate event declaration

    /// <summary>
    /// Write-only: the tuple is forwarded unchanged to ByteCountsUpdateEvent handlers and nothing
    /// is stored. Null is ignored, and an equal tuple is raised again.
    /// </summary>
    public Tuple<UInt64, UInt64, int> ByteCountsUpdate { set
        {
          if (value != null)
          {
            ByteCountsUpdateEvent?.Invoke(this, new ApplicationContextEventArgs { new_value = value });
          } // new value
        } // setter
    } // ByteCountsUpdate

    // ===========================================================================================================
    // NewBalloon
    // ===========================================================================================================

    #region NewBalloon event declaration
    public event EventHandler<ApplicationContextEventArgs> NewBalloonEvent;
    #endregion NewBalloon event declaration

    public BalloonInfo NewBalloon
    {
      set
      {
        // Nothing is stored: each non-null BalloonInfo is forwarded to NewBalloonEvent handlers,
        // and null is ignored.
        if (value != null)
        {
          NewBalloonEvent?.Invoke(this, new ApplicationContextEventArgs { new_value = value });
        } // new value
      } // setter
    } // NewBalloon



    // ==========================================================================================================
    // assigned ip
    // ==========================================================================================================

    #region AssignedIP event declaration
    public event EventHandler<ApplicationContextEventArgs> ConnectAssignedIPEvent;
    #endregion AssignedIP event declaration

    private string assigned_ip = "";
    public string AssignedIP 
    { 
      get
      {
        return assigned_ip;
      } // getter
      set
      {
        if (assigned_ip != value)
        {
          // Null or whitespace is ignored, so this setter can never clear the address; only the
          // Disconnected resets in ConnectState and ConnectStatus set it back to empty.
          if (!String.IsNullOrWhiteSpace(value))
          {
            assigned_ip = value;
            ConnectAssignedIPEvent?.Invoke(this, new ApplicationContextEventArgs { new_value = assigned_ip });
          } // new value is not empty
        } // new value
      } // setter
    } // assigned_ip


    // ==========================================================================================================
    // cipher name
    // ==========================================================================================================

    #region CipherName event declaration
    public event EventHandler<ApplicationContextEventArgs> ConnectCipherNameEvent;
    #endregion CipherName event declaration

    private string cipher_name = "";
    public string CipherName 
    { 
      get
      {
        return cipher_name;
      } // getter
      set
      {
        if (cipher_name != value)
        {
          // Same rule as AssignedIP: blank values are dropped, and clearing happens only through
          // the Disconnected resets.
          if (!String.IsNullOrWhiteSpace(value))
          {
            cipher_name = value;
            ConnectCipherNameEvent?.Invoke(this, new ApplicationContextEventArgs { new_value = cipher_name });
          } // new value is not empty
        } // new value
      } // setter
    } // cipher_name



    // ==========================================================================================================
    // management ip
    // ==========================================================================================================
    public string ManagementIP { get; set; }



    // ==========================================================================================================
    // MainWindow Popup
    // ==========================================================================================================

    #region MainWindowPopup event declaration
    public event EventHandler<ApplicationContextEventArgs> MainWindowPopupEvent;
    #endregion MainWindowPopup event declaration

    public void MainWindowPopup(bool popup)
    {
      // Only raises the event. The flag is boxed into new_value, and what it does depends entirely
      // on the handlers.
      MainWindowPopupEvent?.Invoke(this, new ApplicationContextEventArgs { new_value = popup });
    } // MainWindowPopup




    // =======================================================================================================
    // ConnectFromTray
    // =======================================================================================================

    #region ConnectFromTray event declaration
    public event EventHandler<ApplicationContextEventArgs> ConnectFromTrayEvent;
    #endregion ConnectFromTray event declaration

    public void ConnectFromTray(ConnectionToken token)
    {
      // Hands the token to ConnectFromTrayEvent handlers without storing it; with no handler
      // attached, the call does nothing.
      ConnectFromTrayEvent?.Invoke(this, new ApplicationContextEventArgs { new_value = token });
    } // ConnectFromTray




    // ==========================================================================================================
    // connection timer
    // ==========================================================================================================

    #region ConnectionTimer event declaration
    public event EventHandler<ApplicationContextEventArgs> ConnectionTimerEvent;
    #endregion ConnectionTimer event declaration

    /// <summary>
    /// Replaced each time the state enters Connected, and disposed on Disconnected and in Dispose.
    /// </summary>
    private Timer ConnectionTimer;
    /// <summary>
    /// Set on each change to Connected; every tick subtracts it from the current time.
    /// </summary>
    private DateTime connection_start_time = DateTime.MinValue;

    private TimeSpan current_connection_time = TimeSpan.Zero;

    // ---- connectionTimerTick ---------------------------------------------------------------------
    private void connectionTimerTick(object state)
    {
      try
      {
        // Elapsed time since connecting: a start at 10:00:00 and a tick at 10:01:05 give 00:01:05.
        // This runs on a thread-pool thread, so handlers that touch UI objects have to marshal to
        // the UI thread themselves.
        current_connection_time = DateTime.Now - connection_start_time;
        ConnectionTimerEvent?.Invoke(this, new ApplicationContextEventArgs { new_value = current_connection_time });
      }
      catch
      {
        // If computing the time or raising the event throws, for example because a handler fails,
        // handlers are sent TimeSpan.Zero instead.
        current_connection_time = TimeSpan.Zero;
        ConnectionTimerEvent?.Invoke(this, new ApplicationContextEventArgs { new_value = current_connection_time });
      }
    } // connectionTimerTick


    // ==========================================================================================================
    //                                               constructor
    // ==========================================================================================================
    ApplicationContext()
    {
    } // ApplicationContext constructor


    // ==========================================================================================================
    //                                            IDisposable method
    // ==========================================================================================================
    public void Dispose()
    {
      // Only the timer is released; event subscriptions and the stored state stay as they are.
      ConnectionTimer?.Dispose();
    } // Dispose
  } // ApplicationContext
} // namespace
