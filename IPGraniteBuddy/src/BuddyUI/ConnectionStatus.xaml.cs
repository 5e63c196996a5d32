using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using BuddyData;
using BuddyOperation;

namespace BuddyUI {
/// <summary> ConnectionStatus window. Part of IP-Granite Buddy. </summary>
public partial class ConnectionStatus : Window {
    /// <summary> Display the status of the profile connection process. </summary>
    public enum Types { ConnectProfile, CheckConnectivity };

    static public RoutedCommand CmdDetails = new RoutedCommand();

    private readonly ViewModel view_model;

    // keeps track of whether we have done the first pass through the connection list
    private bool retryFlag;

    /// <summary>
    /// Holds one worker per connection in CheckConnectivity mode. Each worker removes itself when
    /// it completes, so an empty list means every check has finished. It is locked in windowClosing
    /// and connectivityCompleted.
    /// </summary>
    private readonly List<BackgroundWorker> ConnectivityBWs = new List<BackgroundWorker>();

    /// <summary> Initializes the class. </summary>
    public ConnectionStatus ( Types type, Profile profile ) {
        InitializeComponent();
        view_model = new ViewModel( type, profile );
        this.DataContext = view_model;

        // reset connection statuses
        foreach ( Connection con in view_model.Connections ) {
            con.ConnectivityStatus = Connection.ConnectivityStatuses.None;
            con.ConnectionErrors.Clear();
        }

        switch ( type ) {
            case Types.ConnectProfile:
                // see ApplicationContext.cs for connect status changes
                ApplicationContext.Instance.ConnectStateEvent += onConnectStateEvent;

                // These subscriptions are removed in windowClosing. Until then the singleton holds
                // references to this window and keeps updating it.
                ApplicationContext.Instance.ConnectionIndexEvent += onConnectionIndexEvent;
                ApplicationContext.Instance.ConnectStatusEvent += onConnectStatusEvent;

                // the first one is always busy.
                // do not worry if it is zero length
                if ( view_model.Connections.Count > 0 ) {
                    view_model.Connections[0].ConnectivityStatus = Connection.ConnectivityStatuses.Busy;
                }

                // The order of these four entries matters. onConnectStatusEvent treats entry 0 as
                // the wait step and marks the entry before the current step as done.
                view_model.StatusList.Add( new ApplicationContext.ConnectStatuses {
                    Status = Properties.Resources.srvConnStatusWAIT,
                    Icon = BuddyStatusIcon.Icons.Busy
                } );
                view_model.StatusList.Add( new ApplicationContext.ConnectStatuses {
                    Status = Properties.Resources.srvConnStatusAUTH,
                    Icon = BuddyStatusIcon.Icons.Empty
                } );
                view_model.StatusList.Add( new ApplicationContext.ConnectStatuses {
                    Status = Properties.Resources.srvConnStatusGET_CONFIG,
                    Icon = BuddyStatusIcon.Icons.Empty
                } );
                view_model.StatusList.Add( new ApplicationContext.ConnectStatuses {
                    Status = Properties.Resources.srvConnStatusASSIGN_IP,
                    Icon = BuddyStatusIcon.Icons.Empty
                } );
                break;

            case Types.CheckConnectivity:
                // All connections are probed at once, each on its own worker.
                // connectivityCompleted writes the summary when the last worker reports.
                foreach ( Connection connection in view_model.Connections ) {
                    // run ping tests

                    BackgroundWorker bw = new BackgroundWorker {
                        WorkerReportsProgress = false,
                        WorkerSupportsCancellation = true
                    };
                    bw.DoWork += connectivityDoWork;
                    bw.RunWorkerCompleted += connectivityCompleted;

                    // The connection reaches connectivityDoWork as e.Argument.
                    bw.RunWorkerAsync( connection );

                    ConnectivityBWs.Add( bw );
                }
                break;
        }
    }

    /// <summary>
    /// Toggles between the per-connection details and the single status line; the two are never
    /// visible together.
    /// </summary>
    private void execDetails ( object sender, ExecutedRoutedEventArgs e ) {
        if ( view_model.DetailedConnInfo == Visibility.Collapsed ) {
            view_model.DetailedConnInfo = Visibility.Visible;
            tbStatus.Visibility = Visibility.Collapsed;
            view_model.DetailsLabel = "Hide Details";
        }
        else {
            view_model.DetailedConnInfo = Visibility.Collapsed;
            tbStatus.Visibility = Visibility.Visible;
            view_model.DetailsLabel = "Show Details";
        }
    }

    private void canexecDetails ( object sender, CanExecuteRoutedEventArgs e ) {
        e.CanExecute = true;
    }

    private void windowClosing ( object sender, CancelEventArgs e ) {
        lock ( ConnectivityBWs ) {
            foreach ( BackgroundWorker bw in ConnectivityBWs ) {
                // CancelAsync only sets a flag, and a probe that is running still finishes its
                // network call. Unhooking RunWorkerCompleted keeps its completion away from this
                // closing window.
                bw.CancelAsync();
                bw.DoWork -= connectivityDoWork;
                bw.RunWorkerCompleted -= connectivityCompleted;
            }
        }

        // if we just need a connection and don't want the window to close...
        if ( ApplicationContext.Instance.ConnectState == ApplicationContext.ConnectStates.Connected ) {
            // The caller gets true whenever the profile is connected at close time, even if the
            // user closed the window.
            DialogResult = true;
        }

        // Detach from the singleton so a closed window gets no further updates.
        ApplicationContext.Instance.ConnectStateEvent -= onConnectStateEvent;
        ApplicationContext.Instance.ConnectionIndexEvent -= onConnectionIndexEvent;
        ApplicationContext.Instance.ConnectStatusEvent -= onConnectStatusEvent;
    }

    private void onConnectStateEvent ( object sender, ApplicationContext.ApplicationContextEventArgs e ) {
        // For this event, new_value carries a ConnectStates value.
        ApplicationContext.ConnectStates new_value = (ApplicationContext.ConnectStates)e.new_value;

        if ( new_value == ApplicationContext.ConnectStates.Connected ) {
            // Dispatcher.Invoke blocks the raising thread until the UI thread has run this.
            Dispatcher.Invoke( ( Action )delegate {
                DialogResult = true;
                this.Close();
            } );
        }
        else if ( new_value == ApplicationContext.ConnectStates.Disconnected ) {
            // On disconnect the window stays open showing the failure, and the abort button
            // becomes Close.
            Dispatcher.Invoke( ( Action )delegate {
                tbHeading.Foreground = System.Windows.Media.Brushes.Red;
                view_model.Heading = "Connection Failure";
                view_model.AbortButton = "Close";
                tbStatus.Visibility = Visibility.Collapsed;
                pbProgress.IsEnabled = false;
                pbProgress.IsIndeterminate = false;
                pbProgress.Value = 0;
            } );
        }
    }

    /// <summary>
    /// The index is the connection now being tried. Example with three connections: index 1 means
    /// connection 0 failed, and index 2 also sets retryFlag. A later index 0 then marks connection
    /// 2 as failed because the attempts wrapped around.
    /// </summary>
    private void onConnectionIndexEvent ( object sender, ApplicationContext.ApplicationContextEventArgs e ) {
        int index = (int)e.new_value;

        // An index at or beyond Count is ignored.
        if ( index >= 0 && index < view_model.Connections.Count ) {
            // set the current one to a busy icon
            view_model.Connections[index].ConnectivityStatus = Connection.ConnectivityStatuses.Busy;

            if ( index > 0 ) {
                // set the previous one to an error icon
                view_model.Connections[index - 1].ConnectivityStatus = Connection.ConnectivityStatuses.Error;

                this.Dispatcher.Invoke( ( Action )delegate {
                    // show the connection errors for the previous attempt
                    view_model.Connections[index - 1].ConnectionErrors = ServiceComms.GetConnectionErrors();
                } );

                // detect last loop around
                // each subsequent pass behave like the first one
                if ( index == ( view_model.Connections.Count - 1 ) ) {
                    retryFlag = true;
                }
            }
            else if ( index == 0 ) {
                if ( retryFlag ) {
                    // only do this for subsequent passes through the connection list
                    // each subsequent pass behave like the first one
                    view_model.Connections[view_model.Connections.Count - 1].ConnectivityStatus = Connection.ConnectivityStatuses.Error;

                    this.Dispatcher.Invoke( ( Action )delegate {
                        // show the connection errors for the previous attempt
                        view_model.Connections[view_model.Connections.Count - 1].ConnectionErrors = ServiceComms.GetConnectionErrors();
                    } );
                }

            }
        }
        else if ( index < 0 ) {
            // the index is negative, which means that there was an error somewhere
            // make sure all the connections have the proper status.
            foreach ( Connection con in view_model.Connections ) {
                con.ConnectivityStatus = Connection.ConnectivityStatuses.Error;
            }

            // Errors are fetched only for the last connection; the others just get the Error icon.
            this.Dispatcher.Invoke( ( Action )delegate {
                // show the connection errors for the last attempt
                view_model.Connections[view_model.Connections.Count - 1].ConnectionErrors = ServiceComms.GetConnectionErrors();
            } );
        }
    }

    private void onConnectStatusEvent ( object sender, ApplicationContext.ApplicationContextEventArgs e ) {
        // previous is the step that was running when a disconnect arrives, and its list entry gets
        // the Error icon.
        string previous = view_model.Status;
        view_model.Status = ( (ApplicationContext.ConnectStatuses)e.new_value ).Status;

        // Statuses are matched by substring against the resource strings. The tests run in this
        // order and the first match wins.
        if ( view_model.Status.Contains( Properties.Resources.srvConnStatusRECONNECTING ) ) {
            // Reconnecting restarts the progression at the wait step.
            view_model.StatusList[0].Icon = BuddyStatusIcon.Icons.Busy;
            for ( int xx = 1; xx < view_model.StatusList.Count; xx++ ) {
                view_model.StatusList[xx].Icon = BuddyStatusIcon.Icons.Empty;
            }
        }
        else if ( view_model.Status.Contains( Properties.Resources.srvConnStatusDISCONNECTED ) ||
            view_model.Status.Contains( Properties.Resources.srvConnStatusDISCONNECTING ) ) {
            foreach ( ApplicationContext.ConnectStatuses cs in view_model.StatusList ) {
                if ( cs.Status.Contains( previous ) ) {
                    cs.Icon = BuddyStatusIcon.Icons.Error;
                }
            }
        }
        else if ( view_model.Status.Contains( Properties.Resources.srvConnStatusCONNECTED ) ) {
            foreach ( ApplicationContext.ConnectStatuses cs in view_model.StatusList ) {
                cs.Icon = BuddyStatusIcon.Icons.Ok;
            }
        }
        else {
            // Any other status advances the progression. Example: for the config step (entry 2),
            // entry 2 becomes Busy and entries 0 and 1 become Ok.
            for ( int xx = 0; xx < view_model.StatusList.Count; xx++ ) {
                if ( view_model.StatusList[xx].Status.Contains( ( (ApplicationContext.ConnectStatuses)e.new_value ).Status ) ) {
                    view_model.StatusList[xx].Icon = BuddyStatusIcon.Icons.Busy;
                    if ( xx > 0 ) {
                        // if we have moved on past wait, then we know we are connected
                        view_model.StatusList[0].Icon = BuddyStatusIcon.Icons.Ok;
                        // the previous will always be complete
                        view_model.StatusList[xx - 1].Icon = BuddyStatusIcon.Icons.Ok;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs on a worker thread and sets ConnectivityStatus from there.
    /// </summary>
    private void connectivityDoWork ( object sender, DoWorkEventArgs e ) {
        Connection connection = ( Connection )e.Argument;

        connection.ConnectivityStatus = Connection.ConnectivityStatuses.Busy;

        bool result;
        if ( connection.Protocol == Connection.Protocols.UDP ) {
            // PortString is parsed as base 10, and empty or non-numeric text throws. That ends the
            // worker with e.Error set and leaves the status at Busy.
            result = UtilityFunctions.IsOpenVpnUdpPortOpen( connection.GatewayAddress, System.Convert.ToInt32( connection.PortString, 10 ), 5000 );
        }
        else {
            result = UtilityFunctions.IsTcpPortOpen( connection.GatewayAddress, System.Convert.ToInt32( connection.PortString, 10 ) );
        }

        // Cancellation is checked only after the probe returns. It does not shorten the probe; it
        // only keeps the result from being written.
        if ( ( (BackgroundWorker)sender ).CancellationPending ) {
            e.Cancel = true;
            return;
        }

        connection.ConnectivityStatus = result ? Connection.ConnectivityStatuses.Ok : Connection.ConnectivityStatuses.Error;

        e.Result = result;
    }

    private void connectivityCompleted ( object sender, RunWorkerCompletedEventArgs e ) {
        try {
            lock ( ConnectivityBWs ) {
                ConnectivityBWs.Remove( (BackgroundWorker)sender );
            }
        }
        catch {
        }

        // Only the completion of the last worker writes the summary.
        if ( ConnectivityBWs.Count == 0 ) {
            int con_count = 0;

            foreach ( Connection connection in view_model.Connections ) {
                if ( connection.ConnectivityStatus == Connection.ConnectivityStatuses.Ok ) {
                    con_count++;
                }
            }

            view_model.AbortButton = "Close";
            pbProgress.IsIndeterminate = false;
            pbProgress.Value = 100;

            // Only connections with status Ok count; Error, Busy and None all count as
            // unreachable.
            if ( con_count > 0 ) {
                view_model.Heading = "Reachable connections: " + con_count;
            }
            else {
                tbHeading.Foreground = System.Windows.Media.Brushes.Red;
                view_model.Heading = "No reachable connections.";
            }
        }
    }

    /// <summary> Central place to retrieve a sample data context for the window. </summary>
    private sealed class ViewModel : BuddyViewModel {
        private ConnectionStatus.Types instance_type;

        /// <summary> Gets or sets the instance type. </summary>
        public ConnectionStatus.Types InstanceType {
            get => instance_type;
            private set => setProperty( ref instance_type, value );
        }

        /// <summary> Gets or sets the window title. </summary>
        public string WindowTitle {
            get => window_title;
            set => setProperty( ref window_title, value );
        }

        /// <summary> Gets or sets the heading. </summary>
        public string Heading {
            get => heading;
            set => setProperty( ref heading, value );
        }

        /// <summary> Gets or sets the details label. </summary>
        public string DetailsLabel {
            get => details_label;
            set => setProperty( ref details_label, value );
        }

        /// <summary> Gets or sets the display statistics for the individual connections. </summary>
        public System.Windows.Visibility DetailedConnInfo {
            get => detailed_conn_info;
            set => setProperty( ref detailed_conn_info, value );
        }

        /// <summary> Gets or sets a coarse BuddyConnect status. </summary>
        public string Status {
            get => status;
            set => setProperty( ref status, value );
        }

        /// <summary> Gets or sets the connections enumerated in this profile. </summary>
        public ObservableCollection<Connection> Connections { set; get; } = new ObservableCollection<Connection>();

        /// <summary> Gets or sets the BuddyConnect connection status progression. </summary>
        public ObservableCollection<ApplicationContext.ConnectStatuses> StatusList { set; get; } = new ObservableCollection<ApplicationContext.ConnectStatuses>();

        /// <summary> Gets or sets the status text. </summary>
        public string AbortButton {
            get => abort_button;
            set => setProperty( ref abort_button, value );
        }

        private string window_title;
        private string heading;
        private string details_label;
        private Visibility detailed_conn_info;
        /// <summary>
        /// Status starts empty rather than null.
        /// </summary>
        private string status = "";
        /// <summary>
        /// Shows Abort until the attempt ends, then Close.
        /// </summary>
        private string abort_button = "Abort";

        /// <summary> Initializes the class. </summary>
        public ViewModel ( ConnectionStatus.Types type, Profile profile ) {
            InstanceType = type;
            DetailedConnInfo = Visibility.Collapsed;

            // CheckConnectivity sets no DetailsLabel, so it stays null.
            switch ( type ) {
                case ConnectionStatus.Types.ConnectProfile:
                    WindowTitle = "Connection Status";
                    DetailsLabel = "Show Details";
                    Heading = "Connecting profile: " + profile.ToString();
                    break;

                case ConnectionStatus.Types.CheckConnectivity:
                    WindowTitle = "Connectivity";
                    Heading = "Checking connectivity: " + profile.ToString();
                    break;
            }

            // populate the lists from the profile selected
            foreach ( Connection connection in profile.getOrderedConnections() ) {
                Connections.Add( connection );
            }
        }
    }
}

/// <summary>
/// Converts Visibility properties in the DialogProperties style for this object's style.
/// </summary>
public sealed class StatusTextVisibilityConverter : BuddyValueConverter {
    /// <summary>
    /// Convert a range of types to different visibility versions.
    /// <para>No conversion occurs for value types.</para>
    /// </summary>
    public override object Convert ( object value, Type targetType, object parameter, CultureInfo culture ) {
        // When the target is Visibility, value must unbox as ConnectionStatus.Types. For any other
        // target the value passes through unchanged.
        if ( targetType == typeof( Visibility ) ) {
            switch ( (ConnectionStatus.Types)value ) {
                case ConnectionStatus.Types.ConnectProfile:
                    return Visibility.Visible;
                case ConnectionStatus.Types.CheckConnectivity:
                    return Visibility.Collapsed;
            }
        }

        return value;
    }
}

/// <summary>
/// Converts BuddyData.ConnectionError.ErrorLevel properties for this object's style.
/// </summary>
public sealed class ConnectionErrorConverter : BuddyValueConverter {
    /// <summary>
    /// Convert an error level to a brush.
    /// </summary>
    public override object Convert ( object value, Type targetType, object parameter, CultureInfo culture ) {
        // Unknown levels and non-Brush targets both get the error colour.
        if ( targetType == typeof( System.Windows.Media.Brush ) ) {
            switch ( (ConnectionError.ErrorLevel)value ) {
                case ConnectionError.ErrorLevel.Info:
                    return System.Windows.Media.Brushes.DeepSkyBlue;
                case ConnectionError.ErrorLevel.Warn:
                    return System.Windows.Media.Brushes.DarkOrange;
                case ConnectionError.ErrorLevel.Error:
                default:
                    return System.Windows.Media.Brushes.MediumVioletRed;
            }
        }

        return System.Windows.Media.Brushes.MediumVioletRed;
    }
}

}
