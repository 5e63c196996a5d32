using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;

using IPGService;
using System.Threading.Tasks;

namespace RoadWarriorServiceWCF
{
    /// <summary>
    /// One instance serves every client, and calls may run at the same time. The connection state
    /// is static and shared by all of them.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RoadWarriorService : IRoadWarriorService
    {
        /// <summary>
        /// Seconds between BYTECOUNT reports. The same value is sent to clients with each count.
        /// </summary>
        internal const int ByteCountInterval = 2;

        #region Enums
        private enum ConnectionState_t
        {
            Disconnected,
            Connecting,
            Connected,
        };
        #endregion Enums

        #region Static Members
        // Notification variables of connection events
        private static readonly List<IRoadWarriorServiceNotification> Callbacks = new List<IRoadWarriorServiceNotification>(); // Active event callbacks
        /// <summary>
        /// Set by the S_EXITING handler; closeConnection waits on it for up to 5 s. Auto-reset: one
        /// Set releases one waiter, and a Set with nobody waiting stays pending for the next wait.
        /// </summary>
        private static readonly AutoResetEvent ExitingWaitHandle = new AutoResetEvent(false);   // Event that triggers upon exiting the connection
        /// <summary>
        /// Set when the hunt connects, when the tunnel exits while still connecting, or by
        /// CloseConnection. ConnectionHunt waits on it for up to 2 s.
        /// </summary>
        private static readonly AutoResetEvent ConnectionWaitHandle = new AutoResetEvent(false); // Event that triggers upon completing the connection

        // Flagged connection errors
        private static HashSet<ConnectionErrorTypes> flaggedErrors = new HashSet<ConnectionErrorTypes>();

        // Connection status variables
        private static ConnectionState_t ConnectionState = ConnectionState_t.Disconnected; // Flag to indicate if networtk is connected
        private static MessageTypes CurrentStatus = MessageTypes.UNKNOWN;  // The current management interface status
        /// <summary>
        /// When true, resetConnectionVars resets fully even if connections remain untried. It is
        /// cleared after every reset.
        /// </summary>
        private static bool CancelConnectionAttempts = false;   // Flag to indicate if connection attempts should be cancelled

        // Route-Warrior local variables
        private static ManagementInterface RWManagement = null;
        private static TokenInfo Token = null;
        private static List<ConnectionInfo> Connections = new List<ConnectionInfo>();
        /// <summary>
        /// Index into Connections of the accepted remote; -1 when no remote has been accepted.
        /// </summary>
        private static int ConnectionIndex = -1;
        private static List<AlgorithmInfo> Algorithms = new List<AlgorithmInfo>();

        private static string ClientIP = "";
        private static string ManagementIP = "";
        private static string CipherIDLog = "";
        private static WindowsIdentity SessionUserConnection = null;

        private static bool DisconnectOnLock = false;
        #endregion Static Members

        public RoadWarriorService()
        {
            // The listener starts here, so a tunnel launched by ConnectionHunt can connect before
            // waitForConnectedClient runs. Its host and port match those passed to
            // StartRWInstance.
            RWManagement = new ManagementInterface("127.0.0.1", 11195);
            RWManagement.MessageEvent     += onMessageEvent;
            RWManagement.LogEvent         += onLogEvent;
            RWManagement.ErrorEvent       += onErrorEvent;
        }

        #region Exposed Service Methods
        // Report if the client is already connecting or connected
        public bool GetConnectingOrConnected()
        {
            return ( ConnectionState == ConnectionState_t.Connecting ||
                     ConnectionState == ConnectionState_t.Connected );
        }

        // Retrieve the Token ids for the current connection
        public TokenIDs GetTokenIDs() { return Token?.IDs; }

        // Check if OpenVPN has reported the client IP address yet
        public string GetClientIP() { return ClientIP; }

        // Retrieve the current connection index
        public int GetConnectionIndex() { return ConnectionIndex; }

        // Return the remote subnet IP address
        public string GetManagementIP() { return ManagementIP; }

        // Retrieve the cipher used for the control channel
        public string GetCipherIDLog() { return CipherIDLog; }

        // Get the user (if any) associated with the current connection
        public WindowsIdentity GetConnectedSessionUser() { return SessionUserConnection; }

        // Retrieve any detected connection errors
        public List<ConnectionErrorTypes> GetConnectionErrors()
        {
            // Remove the unknown error if other errors were also detected
            if ( flaggedErrors.Count > 1 && flaggedErrors.Contains(ConnectionErrorTypes.UNKOWN_ERROR) )
            {
                // UNKOWN_ERROR is reported only when it is the sole error. Reading clears the set,
                // so each error is returned once.
                flaggedErrors.Remove(ConnectionErrorTypes.UNKOWN_ERROR);
            }

            // Grab the errors as a list
            List<ConnectionErrorTypes> errors    = flaggedErrors.ToList();

            // Clear the errors as of this moment
            flaggedErrors.Clear();

            // Return the previous errors
            return errors;
        }
        #endregion Exposed Service Methods

        #region Logging
        // Logs Critical Events to the Windows Event Log
        //   Write by WindowsIdentity.GetCurrent() and other Impersonated controls cause an exception
        public void LogApplicationEvent(EventLogMsg event_log)
        {
            // Any failure, including creating the source, is swallowed, so logging never fails a
            // client call.
            try
            {
                // Create EventLog entry as needed
                if ( !EventLog.SourceExists("IP-Granite Buddy") )
                {
                    EventLog.CreateEventSource("IP-Granite Buddy", "Application");
                }

                // Write Windows Application event log entry
                EventLog.WriteEntry("IP-Granite Buddy",
                                    event_log.ClassID + " - " + event_log.FunctionID + " > " + event_log.EventDescription,
                                    event_log.LogType);
            }
            catch { }
        }
        #endregion Logging

        #region Event Callbacks
        // Clients are to sign up to be nofication of connection events
        public bool RegisterForCallbacks()
        {
            bool callbackRegistered = false;

            try
            {
                // Null outside a WCF call; registration then reports false.
                IRoadWarriorServiceNotification callback = OperationContext.Current?.GetCallbackChannel<IRoadWarriorServiceNotification>();

                if ( callback != null )
                {
                    lock ( Callbacks )
                    {
                        // Duplicates are skipped, so a client that registers twice receives each
                        // notification once.
                        if ( !Callbacks.Contains(callback) )
                        {
                            Callbacks.Add(callback);
                        }
                    }
                    callbackRegistered = true;
                }
            }
            catch { }

            return callbackRegistered;
        }

        // Clients are to remove themselves as listeners
        public void ClearCallbacks()
        {
            lock ( Callbacks )
            {
                Callbacks.Clear();
            }
        }

        // Actually do the callback removal process, called by the broadcast events as needed
        private void removeCallBack(IRoadWarriorServiceNotification callback)
        {
            if ( callback != null )
            {
                lock ( Callbacks )
                {
                    Callbacks.Remove(callback);
                }
            }

            System.Diagnostics.Debug.WriteLine("Client registration lost for OpenVPN service events");
        }

        // A copy of the registered callbacks to broadcast to, safe from registrations and removals meanwhile
        private static IRoadWarriorServiceNotification[] getCallbacks()
        {
            lock ( Callbacks )
            {
                return Callbacks.ToArray();
            }
        }
        #endregion Event Callbacks

        #region Exposed Service Methods
        // Notify the client that a new Windows user session was detected
        public void SetSessionCompromise(int sessionID)
        {
            string eventDescription = "New Windows user session detected (" + sessionID.ToString() + ") while connected.";

            EventLog.WriteEntry("IP-Granite Buddy Road Warrior Service",
                                eventDescription, 
                                EventLogEntryType.Warning);

            // Register session changes
            sendStatus(MessageTypes.S_MULTIPLE_USER_SESSIONS);
            // closeConnection blocks for up to 5 s while the tunnel exits, so the S_DISCONNECTED
            // below follows the exit.
            closeConnection(true);

            if ( !GetConnectingOrConnected() ) { sendStatus(MessageTypes.S_DISCONNECTED); }
        }

        // Make a last cleanup attempt, the service appears to be shutting down
        public void notifyServiceStop()
        {
            closeConnection(true);

            // May not be able to send this event in time due to the shutdown
            if ( !GetConnectingOrConnected() ) { sendStatus(MessageTypes.S_DISCONNECTED); }

            sendStatus(MessageTypes.S_SERVICE_STOP);
        }
        // Client enter or exits the disconnect on lock mode
        public void setLogoutOnSessionLock(bool logout) { DisconnectOnLock = logout; }
        // Notify the client that the session has locked
        public void onSessionLockEvent()
        {
            if ( DisconnectOnLock ) // Screen session locked
            {
                // Disconnect during lock state if enabled
                closeConnection(true);

                sendStatus(MessageTypes.S_SESSION_LOCKED);
            }
        }

        // Tell the client to close the connection due to a power event
        public void handlePowerEvent(bool notifyClient)
        {
            closeConnection(true);

            // Notify the client that the disconnection completed if it did not already warrant a notification event
            if ( notifyClient && !GetConnectingOrConnected() ) { sendStatus(MessageTypes.S_DISCONNECTED); }
        }

        // Begin a VPN connection hunt using the OpenVPN Management Interface
        public int ConnectionHunt(TokenInfo token_info, List<ConnectionInfo> connection_infos, List<AlgorithmInfo> algorithm_infos)
        {
            // Check if the service is already connecting or connected
            if ( ConnectionState == ConnectionState_t.Connecting ||
                 ConnectionState == ConnectionState_t.Connected )
            {
                debugInfo("ConnectionHunt (WCF)", "Already Connecting or Connected: " + ConnectionState);
                // The return value is ConnectionState as an int: 0 disconnected, 1 connecting, 2
                // connected. -1 means the tunnel did not start or never connected to the listener.
                return (int)ConnectionState;
            }

            // Do we even have a valid connection
            debugInfo("ConnectionHunt (WCF)",
                      "Do we Have a Valid Connection (W=" + null + ", T=" + (token_info == null).ToString() + ", C=" + (connection_infos == null).ToString() + ", N=" + connection_infos?.Count.ToString() + ") " + ConnectionState);

            CancelConnectionAttempts = false;

            // Write a fresh copies
            Token       = token_info;
            Configuration.WritePublicCerts(Token);

            Connections = connection_infos ?? new List<ConnectionInfo>();
            Algorithms  = algorithm_infos;

            // Kick off the connection hunt
            if ( Token != null && Connections != null && Connections.Count > 0 )
            {
                // Write ovpn config as needed
                List<string> ovpnConfig = Configuration.GenerateOvpnConfig(Token, Connections, Algorithms);

                // Start the OVPN Instance
                bool started = RoadWarriorInstanceWrapper.StartRWInstance(ovpnConfig, "127.0.0.1", 11195);

                debugInfo("ConnectionHunt (WCF)", "Waiting For OpenVPN Client to Start Connecting");
                // waitForConnectedClient waits up to 15 s for the new tunnel and drops any earlier
                // connection. StartRWInstance has already signalled an earlier tunnel to stop.
                if ( started && RWManagement.waitForConnectedClient() )    // Need to wait for OpenVPN to start
                {
                    debugInfo("ConnectionHunt (WCF)", "Sending Start Command To OpenVPN");
                    // Begin Connection Hunt
                    flaggedErrors.Clear();
                    CurrentStatus   = MessageTypes.UNKNOWN;
                    // Set before sendStart, because notifications can arrive as soon as the tunnel
                    // is released.
                    ConnectionState = ConnectionState_t.Connecting;
                    // After the release the call waits at most 2 s. A hunt still running then
                    // returns Connecting and carries on through the notifications.
                    if ( RWManagement.sendStart() )
                    {
                        // Wait two seconds for OpenVPN to report back the hold message
                        ConnectionWaitHandle.WaitOne(new TimeSpan(0, 0, 2));
                    }
                    else { closeConnection(true); }
                }
                else
                {
                    closeConnection(true);
                    return -1;
                }
            }

            // No connection to try
            if ( ConnectionState == ConnectionState_t.Disconnected )
            {
                // Reached when there was no token or no connection, or when a failed start already
                // reset the state. Closing again stops any tunnel and deletes the files.
                debugInfo("ConnectionHunt (WCF)", "Disconnected ");
                closeConnection(true);
            }

            debugInfo("ConnectionHunt (WCF)", "Returning " + ConnectionState);
            return (int)ConnectionState;
        }

        // Clients tell the service to close the current connection (if any)
        public bool CloseConnection()
        {
            debugInfo("CloseConnection (WCF)");

            // Signal that a complete disconnect is taking place
            //    to stop connection attempts the next session
            ConnectionWaitHandle.Set();

            // ConnectionWaitHandle is set first, so a ConnectionHunt that is still waiting returns
            // at once.
            return closeConnection(true);
        }
        #endregion Exposed Service Methods

        #region Management Event Handling
        // Close the connection through the management interface process completion
        private bool closeConnection(bool force)
        {
            debugInfo("closeConnection (WCF)");

            // Trigger an exit if not already performed
            CancelConnectionAttempts = force;
            // With no connected tunnel, disconnectRequest returns false and the wait is skipped.
            // The S_EXITING handler may already have run completeCloseConnection; in that case it
            // runs again below.
            if ( RWManagement?.disconnectRequest() ?? false ) { ExitingWaitHandle.WaitOne(new TimeSpan(0,0,5)); }

            // Do the mundance chores of the close connection command
            completeCloseConnection();

            return true;
        }

        // Close the connection spawned clean-up events
        private void completeCloseConnection()
        {
            debugInfo("completeCloseConnection (WCF)");

            // Dropped first, so notifications still in flight from this tunnel fail isCurrent and
            // are discarded.
            RWManagement.disconnectComplete();
            resetConnectionVars();

            // Clear the current connection index
            sendConnection(ConnectionIndex);

            // The stop event makes the tunnel exit even if it never answered SIGTERM.
            RoadWarriorInstanceWrapper.StopRWInstances();

            // Clear the config from the disk
            Configuration.cleanupConfig();
        }

        // Remove the connection state variables
        private void resetConnectionVars()
        {
            // If random order is selected, only disconnect after all hosts were tried
            // Acceptable host port combinations to try are tracked through the closeConnection event
            if ( ConnectionIndex >= Connections.Count - 1 || ConnectionIndex < 0 || CancelConnectionAttempts )
            {
                debugInfo("resetConnectionVars (WCF)", "Closed Connection");

                // Full reset when the last connection has been tried (index 2 of 3), no remote was
                // accepted (-1), or a cancel was requested. At index 1 of 3 the token and list are
                // kept for the rest of the hunt.
                ConnectionState = ConnectionState_t.Disconnected;
                Token           = null;
                Connections     = new List<ConnectionInfo>();
                ConnectionIndex = -1;

                SessionUserConnection = null;
            }

            debugInfo("resetConnectionVars (WCF)");

            // Cleared after every reset, so the next close decides afresh.
            CancelConnectionAttempts = false;

            ClientIP                 = "";
            ManagementIP             = "";

            CipherIDLog              = "";
        }

        /// Callback propagation
        // Active Console Connection
        //   This covers the event the the connection has ended 
        private void sendConnection(int index)
        {
            // Each callback gets its own task, so a slow client delays neither the other clients
            // nor the management reader. A client whose channel was aborted is unregistered.
            foreach ( IRoadWarriorServiceNotification callback in getCallbacks() )
            {
                Task.Run(() =>
                {
                    try
                    {
                        // After a full reset the index is -1, which tells clients that no
                        // connection is active.
                        callback.NewConnection(index);
                    }
                    catch ( CommunicationObjectAbortedException ) { removeCallBack(callback); }
                    catch { }
                });
            }
        }

        // Update callbacks on throughput values
        private void sendByteCounts(ulong bytes_in, ulong bytes_out)
        {
            foreach ( IRoadWarriorServiceNotification callback in getCallbacks() )
            {
                Task.Run(() =>
                {
                    try
                    {
                        callback.NewByteCounts(bytes_in, bytes_out, ByteCountInterval);
                    }
                    catch ( CommunicationObjectAbortedException ) { removeCallBack(callback); }
                    catch { }
                });
            }
        }

        // Active Console Connection
        //   This covers the event the the various management reported statuses (Before the connection is considered active)
        private void sendStatus(MessageTypes message_type)
        {
            // Recorded even when no client is registered.
            CurrentStatus = message_type;

            foreach ( IRoadWarriorServiceNotification callback in getCallbacks() )
            {
                Task.Run(() =>
                {
                    try
                    {
                        // Token is read when the task runs, so a reset in between sends null IDs.
                        callback.NewStatus(Token?.IDs, message_type);
                    }
                    catch ( CommunicationObjectAbortedException ) { removeCallBack(callback); }
                    catch { }
                });
            }
        }

        // Active Console Connection
        //   Logging Events
        private void sendConnectionLog(ConnectionLog conn_log)
        {
            foreach ( IRoadWarriorServiceNotification callback in getCallbacks() )
            {
                Task.Run(() =>
                {
                    try
                    {
                        // Logs that arrive before a remote is accepted, or after a full reset, are
                        // not forwarded.
                        if ( Token != null && ConnectionIndex >= 0 ) { callback.NewConnectionLog(Token?.IDs, ConnectionIndex, conn_log); }
                    }
                    catch ( CommunicationObjectAbortedException ) { removeCallBack(callback); }
                    catch { }
                });
            }
        }
        #endregion Callback propagation

        #region Unmanaged Event Management
        // Active Console Connection
        //   This covers the various unmanaged network events
        private void onMessageEvent(object sender, ManagementInterfaceEventArgs event_args)
        {
            bool updateStatus = false;              // Inicates the status message should be propagated

            debugInfo("onMessageEvent (WCF)", "Received Type=(" + event_args.Type + "), Info=(" + (( event_args.Details == null ) ? "NULL" : "Count: " + event_args.Details.Length) + ")");

            MessageTypes messageType = event_args.Type;

            try
            {
                // This switch handles events that must be managed and cannot be forwarded, so only selected events are handled here
                //  Some events handled here, may also be of interest to the client.
                //  These threads DO need to be handled very rapidly. Taking too long and the management interface might close.
                switch ( event_args.Type )
                {
                    // Forward the throughput updates
                    case MessageTypes.BYTECOUNT:
                        // Details[0] is bytes in and Details[1] bytes out. A count that fails to
                        // parse throws into the catch below, and that update is lost.
                        sendByteCounts(ulong.Parse(event_args.Details[0]), ulong.Parse(event_args.Details[1]));
                        break;

                    // Respond with the key signature
                    case MessageTypes.PK_SIGN:
                        // Details[0] holds the base64 data to sign.
                        string publicKeySignature = Configuration.SignData(Token, event_args.Details[0]);
                        if ( !string.IsNullOrEmpty(publicKeySignature) )
                        {
                            // The reply goes out on a separate background thread; the handler
                            // returns without waiting for it.
                            new Thread(() =>
                            {
                                Thread.CurrentThread.IsBackground = true;
                                RWManagement.sendPK_SIG(publicKeySignature);
                            }).Start();
                        }
                        else
                        {
                            debugInfo("onMessageEvent", "Failed to sign the public key status message from OpenVPN.");
                            // A failed signature ends the hunt instead of leaving the tunnel
                            // waiting for a reply.
                            flaggedErrors.Add(ConnectionErrorTypes.TLS_LOCAL_SIGN);
                            closeConnection(true);
                        }
                        break;

                    // Report when the remote selection.
                    case MessageTypes.REMOTE:
                        debugInfo("onMessageEvent", "Connection Selection: " + event_args.Details[0] + ":" + event_args.Details[1]);
                        // A remote is accepted only when host, port and protocol all match a
                        // configured connection, and that index becomes current. If nothing
                        // matches, no reply is sent.
                        for (int connIndex = 0; connIndex < Connections.Count; ++connIndex)
                        {
                            if ((string.Compare(Connections[connIndex].GatewayAddress, event_args.Details[0]) == 0) &&
                                (string.Compare(Connections[connIndex].Port, event_args.Details[1]) == 0) &&
                                Connections[connIndex].ProtocolIsTcp == (string.Compare(event_args.Details[2], "tcp-client") == 0) )
                            {
                                RWManagement.sendRemoteAccept();

                                // Set the new connection to the client
                                ConnectionIndex = connIndex;
                                sendConnection(ConnectionIndex);
                                break;
                            }
                        }
                        break;

                    // Update Management status updates
                    case MessageTypes.S_CONNECTING:
                    case MessageTypes.S_WAIT:
                    case MessageTypes.S_AUTH:
                    case MessageTypes.S_AUTH_FAILED:
                    case MessageTypes.S_GET_CONFIG:
                    case MessageTypes.S_ASSIGN_IP:
                    case MessageTypes.S_ADD_ROUTES:
                    case MessageTypes.S_DISCONNECTED:
                    case MessageTypes.S_RESOLVE:
                        updateStatus = true;
                        break;

                    // Handle the inactivity timeout restart case
                    case MessageTypes.S_RECONNECTING:
                        updateStatus = true;
                        // Details[2] is the restart reason. Only no-push-reply and server_poll let
                        // the tunnel keep retrying; every other reason closes the connection.
                        if ( event_args.Details[2].StartsWith("connection-reset") || 
                             event_args.Details[2].StartsWith("server-pushed-connection-reset") )
                        {
                            // Determine that we timed out due to inactivity and spoof the exit event
                            //   since we cannot set the timeout values
                            messageType = MessageTypes.S_EXITING_TIMEOUT;
                            sendStatus(messageType);
                            
                            closeConnection(true);
                        }
                        else if ( event_args.Details[2].StartsWith("management-disconnect") ||
                                  event_args.Details[2].StartsWith("management-exit") )
                        {
                            messageType = MessageTypes.S_EXITING;
                            sendStatus(messageType);
                            closeConnection(true);
                        }
                        else if ( event_args.Details[2].StartsWith("no-push-reply") )
                        {
                            flaggedErrors.Add(ConnectionErrorTypes.NO_PUSH_REPLY);
                        }
                        else if ( event_args.Details[2].StartsWith("server_poll") )    // Proxy message, include anyway
                        {
                            flaggedErrors.Add(ConnectionErrorTypes.SERVER_POLL);
                        }
                        else if ( event_args.Details[2].StartsWith("close_context usr1 to hup") )
                        {
                            EventLog.WriteEntry("IP-Granite Buddy Road Warrior Service",
                                    "Hang-up signal received, closing tunnel",
                                    EventLogEntryType.Warning);
                            messageType = MessageTypes.S_EXITING;
                            sendStatus(messageType);
                            closeConnection(true);
                        }
                        else
                        { // Unknown restart reason, go ahead and close
                            EventLog.WriteEntry("IP-Granite Buddy Road Warrior Service", 
                                "Closing tunnel due to unknown restart: " + event_args.Details[2],
                                EventLogEntryType.Warning);
                            messageType = MessageTypes.S_EXITING;
                            sendStatus(messageType);
                            closeConnection(true);
                        }
                        break;
                    case MessageTypes.S_TCP_CONNECT:
                        updateStatus = true;
                        break;

                    // On Connecting to the Server
                    case MessageTypes.S_CONNECTED:
                        updateStatus = true;

                        // Fields of the CONNECTED state line. The length checks leave an address
                        // empty when the line is shorter.
                        if( event_args.Details.Length > 3 ) { ClientIP = event_args.Details[3]; }

                        if( event_args.Details.Length > 8 ) { ManagementIP = event_args.Details[8]; }

                        // Get this thread the security privileges needed to read the identity under which it is running
                        SessionUserConnection = WindowsIdentity.GetCurrent();
                        EventLog.WriteEntry("IP-Granite Buddy Road Warrior Service",
                                            "Windows user connected: " + SessionUserConnection.Name, 
                                            EventLogEntryType.Information);

                        ConnectionState = ConnectionState_t.Connected;

                        // We only need to spin the processing thread once
                        ConnectionWaitHandle.Set();

                        sendConnection(ConnectionIndex);
                        break;

                    // On into close connection if not already in the process or if it is exiting on its own
                    case MessageTypes.S_EXITING:
                        if ( event_args.Details[2].StartsWith("SIGTERM") ||
                             event_args.Details[2].StartsWith("init_instance") ||
                             event_args.Details[2].StartsWith("exit-with-notification") ||
                             event_args.Details[2].StartsWith("tls-error"))
                        {
                            // Releases a ConnectionHunt still waiting and any closeConnection
                            // waiting for the exit. Cancelling forces resetConnectionVars to reset
                            // fully.
                            if ( ConnectionState == ConnectionState_t.Connecting ) { ConnectionWaitHandle.Set(); }
                            ExitingWaitHandle.Set();
                            CancelConnectionAttempts = true;
                            completeCloseConnection();
                        }
                        else
                        {
                            if ( ConnectionState == ConnectionState_t.Connecting ) { ConnectionWaitHandle.Set(); }
                            ExitingWaitHandle.Set();
                            CancelConnectionAttempts = true;
                            completeCloseConnection();
                        }
                        break;
                    case MessageTypes.L_EMPTY:
                    case MessageTypes.L_INFO:
                    case MessageTypes.L_DEBUG:
                        // Log lines arrive here as well; for them Details[2] is the log text.
                        if ( event_args.Details[2].Contains("Inactivity timeout") &&
                             event_args.Details[2].Contains("exiting") )
                        {
                            // Determine that we timed out due to inactivity and spoof the exit event
                            //   since we cannot set the timeout values
                            messageType = MessageTypes.S_EXITING_TIMEOUT;
                            updateStatus = true;
                        }
                        else if ( event_args.Details[2].Contains("close_context usr1 to hup") )
                        {
                            // Determine that we have an addpater reset event
                            messageType = MessageTypes.S_EXITING;
                            updateStatus = true;
                        }
                        break;
                    case MessageTypes.L_WARNING:
                        // SIGHUP restarts the tunnel, which holds again and is released by the
                        // HOLD handling.
                        if ( event_args.Details[2].StartsWith("WARNING: 'auth'") )
                        {
                            // This should never happen
                            RWManagement.sendRestart();
                        }
                        else if ( event_args.Details[2].StartsWith("WARNING: 'cipher'") )
                        {
                            // This should never happen
                            RWManagement.sendRestart();
                        }
                        break;
                    case MessageTypes.L_NONFATAL_ERROR:
                        flagConnectionErrors(event_args.Details);
                        break;
                    case MessageTypes.L_FATAL_ERROR:
                        flagConnectionErrors(event_args.Details);
                        updateStatus = true;
                        closeConnection(true); // Close the connection on fatal errors
                        break;
                    default:
                        break;
                }

                // Unmanaged termination
                if(ConnectionState == ConnectionState_t.Disconnected)
                {
                    // Once disconnected, every later event, log lines included, is reported as
                    // S_DISCONNECTED instead of its own type.
                    updateStatus = true;
                    messageType = MessageTypes.S_DISCONNECTED;
                }

                if ( updateStatus ) { sendStatus(messageType); }

                // Capture the cipher used for the control channel
                if ( event_args.Details.Length > 2 &&
                     !string.IsNullOrEmpty(event_args.Details[2]) &&
                     event_args.Details[2].StartsWith("Control Channel: TLSv1.2, cipher ") ) 
                { CipherIDLog = event_args.Details[2]; }
            }
            catch
            {
                // Any exception, such as a missing detail field, silently ends the handling of
                // this event.
                debugInfo("onMessageEvent", "Exception occured");
            }
        }

        // Pass the captured connection log event
        private void onLogEvent(object sender, ManagementInterfaceLogEventArgs event_args)
        {
            if ( event_args.Message != null ) { sendConnectionLog(event_args.Message); }
        }

        // Shut down the connection internally on error
        private void onErrorEvent(object sender, ManagementInterfaceEventArgs event_args)
        {
            debugInfo("onErrorEvent", "Closing connection");
            // The tunnel was lost without a close request. CancelConnectionAttempts is not set
            // here, so with connections left untried the token and list are kept.
            completeCloseConnection();
        }

        // Retrieve the detailed error reason
        private string getDetailedErrorReason(string[] details)
        {
            string errorReason = string.Empty;
            // With more than three fields the fourth is the reason. A log line has only three, so
            // the reason is the text after its first ':'. Example: "TLS Error: handshake failed"
            // gives "handshake failed". Text without ':' throws.
            if ( details.Length > 3 )
            {
                errorReason = details[3].TrimStart(' ');
            }
            else
            {
                errorReason = details[2].Split(':')[1].TrimStart(' ');
            }
            return errorReason;
        }

        // Capture and flag errors from OpenVPN
        private void flagConnectionErrors(string[] details)
        {
            // Details[2] is the log text. Each prefix maps to one or more flags, and a line
            // matching none of them flags UNKOWN_ERROR unless it is one of the two routine retry
            // messages.
            if ( details[2].StartsWith("TLS Error", StringComparison.OrdinalIgnoreCase) )
            {
                string errorReason = getDetailedErrorReason(details);

                if ( errorReason.StartsWith("TLS key negotiation failed to occur within 60 seconds", StringComparison.OrdinalIgnoreCase) )
                {
                    // Indicates that the client and server could not begin negotiation 
                    //   TLS authentication within the timeout with a peer rejection being the main reason for such an error
                    flaggedErrors.Add(ConnectionErrorTypes.TLS_CIPHER_MISMATCH);
                    flaggedErrors.Add(ConnectionErrorTypes.TLS_INVALID_CERTIFICATE);
                }
                else if ( errorReason.StartsWith("read tls_read_plaintext error", StringComparison.OrdinalIgnoreCase) )
                {
                    flaggedErrors.Add(ConnectionErrorTypes.TLS_INVALID_CA);
                    flaggedErrors.Add(ConnectionErrorTypes.TLS_INVALID_CERTIFICATE);
                }
                else if ( errorReason.StartsWith("Certificate verification failed", StringComparison.OrdinalIgnoreCase) )
                {
                    flaggedErrors.Add(ConnectionErrorTypes.TLS_INVALID_CERTIFICATE);
                }
                else if ( errorReason.StartsWith("Error reading data channel key", StringComparison.OrdinalIgnoreCase) ||
                          errorReason.StartsWith("initializing data channel failed", StringComparison.OrdinalIgnoreCase) )
                {
                    flaggedErrors.Add(ConnectionErrorTypes.DATA_CHANNEL_CIPHER_INIT);
                }
                else
                {
                    flaggedErrors.Add(ConnectionErrorTypes.TLS_UNKNOWN);
                }
            }
            else if ( details[2].StartsWith("Verify Error", StringComparison.OrdinalIgnoreCase) )
            {
                flaggedErrors.Add(ConnectionErrorTypes.TLS_INVALID_CA);
                flaggedErrors.Add(ConnectionErrorTypes.TLS_INVALID_CERTIFICATE);
            }
            else if ( details[2].StartsWith("Error", StringComparison.OrdinalIgnoreCase) )
            {
                string errorReason = getDetailedErrorReason(details);

                if ( errorReason.StartsWith("pushed cipher not allowed", StringComparison.OrdinalIgnoreCase) )
                {
                    flaggedErrors.Add(ConnectionErrorTypes.PUSHED_CONFIG_CIPHER_NOT_ALLOWED);
                }
                else if ( errorReason.StartsWith("failed to apply push option", StringComparison.OrdinalIgnoreCase) && 
                          !flaggedErrors.Contains(ConnectionErrorTypes.PUSHED_CONFIG_CIPHER_NOT_ALLOWED) )
                {
                    flaggedErrors.Add(ConnectionErrorTypes.PUSHED_CONFIG_ERROR);
                }
            }
            else if ( details[2].StartsWith("Options Error", StringComparison.OrdinalIgnoreCase) )
            {
                if ( getDetailedErrorReason(details).StartsWith("failed to import crypto options") )
                {
                    flaggedErrors.Add(ConnectionErrorTypes.PUSHED_CONFIG_CIPHER_NOT_ALLOWED);
                }
                else
                {
                    flaggedErrors.Add(ConnectionErrorTypes.PUSHED_CONFIG_ERROR);
                }
            }
            else if ( details[2].StartsWith("TCP: connect to", StringComparison.OrdinalIgnoreCase) && 
                      details[2].EndsWith("Unknown Error", StringComparison.OrdinalIgnoreCase) )
            {
                flaggedErrors.Add(ConnectionErrorTypes.PROXY_POLL);
                flaggedErrors.Add(ConnectionErrorTypes.INVALID_PROTOCOL);
            }
            else if ( details[2].StartsWith("RESOLVE: Cannot resolve host address", StringComparison.OrdinalIgnoreCase) )
            {
                flaggedErrors.Add(ConnectionErrorTypes.DNS_UNREACHABLE);
                flaggedErrors.Add(ConnectionErrorTypes.HOSTNAME_RESOLVE);
            }
            else if ( details[2].StartsWith("All TAP-Windows adapters on this system are currently in use", StringComparison.OrdinalIgnoreCase) )
            {
                flaggedErrors.Add(ConnectionErrorTypes.TAP_ADAPTER_UNAVIALABLE);
            }
            else if (  !details[2].StartsWith("All connections have been connect-retry-max") &&
                       !details[2].StartsWith("Connection reset") )
            {
                flaggedErrors.Add(ConnectionErrorTypes.UNKOWN_ERROR);
            }
        }
        #endregion Unmanaged Event Management

        #region Debug Methods
        /// <summary>
        /// Calls are removed from non-DEBUG builds, and so is the evaluation of their arguments.
        /// </summary>
        [Conditional("DEBUG")]
        private void debugInfo(string function, string msg = null)
        {
            try
            {
                if ( msg != null )
                {
                    string.Format("{0}: {1}", function, msg);
                }
            }
            catch { }
        }
        #endregion Debug Methods
    }
}
