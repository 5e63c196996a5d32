/*
 * Turns the service's callbacks into assignments on ApplicationContext.Instance, whose setters the
 * UI reacts to: the connection index, byte counts, the status text with its icon, balloon notices
 * and the connect state. Connection log entries go to Logging.ConnectionLog instead. NewStatus
 * first drops progress statuses that arrive once connected, then maps each message type to a
 * status, a balloon or both. The disconnecting types go through setDisconnected, which also clears
 * the certificate data. The Begin/End pairs run the same handler inline and hand back an already
 * completed task.
 */
namespace BuddyUI.RoadWarriorService {
    using System;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using BuddyData;
    using BuddyData.PKI;
    using BuddyOperation;
    using Icons = BuddyStatusIcon.Icons;
    using Resources = BuddyUI.Properties.Resources;


    /// <summary>
    ///   Receives the service's notifications and turns them into changes of the ApplicationContext.
    ///   Reentrant: a handler of a change (MainWindow's Connected branch) calls the service while the callback runs.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class ServiceCallbackHandler : IRoadWarriorServiceCallback {

        // The statuses of a hunt in progress
        private static readonly MessageTypes[] progress_statuses = {
            MessageTypes.S_CONNECTING, MessageTypes.S_TCP_CONNECT, MessageTypes.S_RESOLVE, MessageTypes.S_WAIT,
            MessageTypes.S_AUTH, MessageTypes.S_GET_CONFIG, MessageTypes.S_ASSIGN_IP, MessageTypes.S_ADD_ROUTES };

        /// <summary>
        /// Passes the index straight to ApplicationContext; whatever number the service sends is
        /// stored as is.
        /// </summary>
        public void NewConnection(int index) {
            ApplicationContext.Instance.ConnectionIndex = index;
        }

        /// <summary>
        /// The three values travel as one tuple so that a single assignment delivers them together,
        /// e.g. (1024, 512, 5) for 1024 bytes in, 512 bytes out and an interval of 5.
        /// </summary>
        public void NewByteCounts(ulong bytes_in, ulong bytes_out, int interval) {
            ApplicationContext.Instance.ByteCountsUpdate = Tuple.Create(bytes_in, bytes_out, interval);
        }

        public void NewConnectionLog(TokenIDs ids, int connection_index, ConnectionLog msg) {
            Logging.ConnectionLog(ids, connection_index, msg);
        }

        public void NewStatus(TokenIDs ids, MessageTypes message_type) {
            ApplicationContext context = ApplicationContext.Instance;
            // The service sends each status on a task of its own: a progress status can come after S_CONNECTED
            if (context.ConnectState == ApplicationContext.ConnectStates.Connected && progress_statuses.Contains(message_type))
                return;
            // Only S_CONNECTING, S_CONNECTED and the disconnecting types change ConnectState;
            // every other case only sets a status or shows a balloon.
            switch (message_type) {
                case MessageTypes.S_CONNECTING:
                    setStatus(Resources.srvConnStatusCONNECTING, Icons.Busy);
                    // A hunt already marked BusyConnecting stays so, and this branch only moves
                    // Disconnected forward; a Connected state never reaches here, because
                    // S_CONNECTING is one of the progress statuses filtered out above.
                    if (context.ConnectState == ApplicationContext.ConnectStates.Disconnected)
                        context.ConnectState = ApplicationContext.ConnectStates.BusyConnecting;
                    break;
                case MessageTypes.S_TCP_CONNECT: setStatus(Resources.srvConnStatusTCP_CONNECT, Icons.Busy); break;
                case MessageTypes.S_RESOLVE: setStatus(Resources.srvConnStatusRESOLVE, Icons.Busy); break;
                case MessageTypes.S_WAIT: setStatus(Resources.srvConnStatusWAIT, Icons.Busy); break;
                case MessageTypes.S_AUTH: setStatus(Resources.srvConnStatusAUTH, Icons.Busy); break;
                case MessageTypes.S_GET_CONFIG: setStatus(Resources.srvConnStatusGET_CONFIG, Icons.Busy); break;
                case MessageTypes.S_ASSIGN_IP: setStatus(Resources.srvConnStatusASSIGN_IP, Icons.Busy); break;
                case MessageTypes.S_ADD_ROUTES: setStatus(Resources.srvConnStatusADD_ROUTES, Icons.Busy); break;
                case MessageTypes.S_RECONNECTING: setStatus(Resources.srvConnStatusRECONNECTING, Icons.Busy); break;
                case MessageTypes.S_EXITING: setStatus(Resources.srvConnStatusEXITING, Icons.Busy); break;
                // An authentication failure and a fatal log line show an error icon but leave
                // ConnectState as it is.
                case MessageTypes.S_AUTH_FAILED: setStatus(Resources.srvConnStatusAUTH_FAILED, Icons.Error); break;
                case MessageTypes.L_FATAL_ERROR: setStatus(Resources.srvConnStatusFATAL_ERROR, Icons.Error); break;
                case MessageTypes.S_EXITING_TIMEOUT:
                    setStatus(Resources.srvConnStatusEXITING_TIMEOUT, Icons.Error);
                    // The body format is given ServerPollTimeout as its argument, so a setting of
                    // 30 appears in the text as 30.
                    showBalloon(Resources.balMainConnectionTimeoutTitle,
                                String.Format(Resources.balMainConnectionTimeoutBody, BuddySettings.Instance.ServerPollTimeout), Icons.Error);
                    break;
                case MessageTypes.S_CONNECTED:
                    setStatus(Resources.srvConnStatusCONNECTED, Icons.Ok);
                    // From here on, the filter at the top discards late progress statuses, such as
                    // an S_AUTH sent before S_CONNECTED but delivered after it.
                    context.ConnectState = ApplicationContext.ConnectStates.Connected;
                    break;
                case MessageTypes.S_DISCONNECTED:
                    // setDisconnected leaves the state Disconnected, so a second S_DISCONNECTED in
                    // a row updates the status without showing a second balloon.
                    if (context.ConnectState != ApplicationContext.ConnectStates.Disconnected)
                        showBalloon(Resources.srvConnStatusDISCONNECTED, Resources.balMainDisconnectedBody, Icons.Info);
                    setDisconnected(Resources.srvConnStatusDISCONNECTED, Icons.Info);
                    break;
                case MessageTypes.S_SERVICE_STOP:
                    // A service stop shows its balloon whatever the state, and its status text
                    // differs from the balloon's title.
                    showBalloon(Resources.srvConnStatusDISCONNECTED, Resources.balMainServiceStoppedBody, Icons.Error);
                    setDisconnected(Resources.srvConnStatusSERVICE_STOP, Icons.Error);
                    break;
                case MessageTypes.S_SESSION_LOCKED:
                    // A locked session disconnects with a warning icon and no balloon.
                    setDisconnected(Resources.srvConnStatusSESSION_LOCK, Icons.Warning);
                    break;
                case MessageTypes.S_MULTIPLE_USER_SESSIONS:
                    // Only a warning: the connection state and status are left as they are.
                    showBalloon(Resources.balMainUserSessionConnectionWarningTitle, Resources.balMainUserSessionConnectionWarning, Icons.Warning);
                    break;
                // Any other message type changes nothing.
                default:
                    break;
            }
        }

        // Each status is a new object: ApplicationContext only reports a status it has not seen
        private static void setStatus(string status, Icons icon) {
            ApplicationContext.Instance.ConnectStatus = new ApplicationContext.ConnectStatuses() { Status = status, Icon = icon };
        }

        private static void showBalloon(string title, string message, Icons icon) {
            ApplicationContext.Instance.NewBalloon = new ApplicationContext.BalloonInfo() { title = title, message = message, icon = icon };
        }

        // The service ended the connection: the unlocked key is no longer needed
        private static void setDisconnected(string status, Icons icon) {
            ApplicationContext.Instance.ConnectState = ApplicationContext.ConnectStates.Disconnected;
            setStatus(status, icon);
            // Every disconnecting status clears all certificate data, whatever its icon or reason.
            CertificateCollection.Instance.clearAllCertificateData();
        }

        #region Asynchronous forms
        // The dispatcher calls the synchronous forms; these complete at once
        private static IAsyncResult completed(AsyncCallback callback, object asyncState) {
            // Passing asyncState makes it the task's AsyncState, which is what
            // IAsyncResult.AsyncState returns to the caller.
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>(asyncState);
            done.SetResult(true);
            // The callback runs on the calling thread before Begin returns, and it receives the
            // same completed task that Begin then returns.
            callback?.Invoke(done.Task);
            return done.Task;
        }

        public IAsyncResult BeginNewConnection(int index, AsyncCallback callback, object asyncState) {
            NewConnection(index);
            return completed(callback, asyncState);
        }

        /// <summary>
        /// Nothing is left to finish: the handler ran inside Begin, so any exception it threw came
        /// out of Begin rather than End.
        /// </summary>
        public void EndNewConnection(IAsyncResult result) { }

        public IAsyncResult BeginNewByteCounts(ulong bytes_in, ulong bytes_out, int interval, AsyncCallback callback, object asyncState) {
            NewByteCounts(bytes_in, bytes_out, interval);
            return completed(callback, asyncState);
        }

        public void EndNewByteCounts(IAsyncResult result) { }

        public IAsyncResult BeginNewStatus(TokenIDs ids, MessageTypes message_type, AsyncCallback callback, object asyncState) {
            NewStatus(ids, message_type);
            return completed(callback, asyncState);
        }

        public void EndNewStatus(IAsyncResult result) { }

        public IAsyncResult BeginNewConnectionLog(TokenIDs ids, int connection_index, ConnectionLog msg, AsyncCallback callback, object asyncState) {
            NewConnectionLog(ids, connection_index, msg);
            return completed(callback, asyncState);
        }

        public void EndNewConnectionLog(IAsyncResult result) { }
        #endregion
    }
}
