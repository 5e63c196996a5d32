/*
 * Gives callers three ways to invoke each operation of a duplex service contract: a blocking call,
 * a Begin/End pair, and an event-based Async call that later raises a Completed event. The
 * blocking and Begin/End members forward straight to the channel held by the base class. Each
 * Async method builds three delegates on first use (a begin wrapper, an end wrapper that packs the
 * reply into an object array, and a completion handler) and hands them to the base class's
 * InvokeAsync. When the call finishes, the completion handler casts the posted state to
 * InvokeAsyncCompletedEventArgs and raises the matching event with results, error, cancel flag and
 * user state. Inputs travel through InvokeAsync as an object array, and the begin wrapper must
 * unpack them in the same order the Async method packed them.
 */
namespace BuddyUI.RoadWarriorService {
    
    
    /// <summary>
    /// Derives from DuplexClientBase, so every constructor needs an InstanceContext; calls the
    /// service makes back to the client are dispatched to the object it wraps. The class also
    /// implements the same contract it forwards to, so it can stand in wherever IRoadWarriorService
    /// is expected. DebuggerStepThrough makes the debugger step over these members rather than into
    /// them.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public class RoadWarriorServiceClient : System.ServiceModel.DuplexClientBase<IRoadWarriorService>, IRoadWarriorService {

        /// <summary>
        /// Each operation owns a trio of cached delegates: a begin wrapper, an end wrapper and a
        /// completion callback. All three start null and are built the first time that operation's
        /// Async method runs. They are then reused by every later Async call, so repeated calls
        /// don't allocate new delegates. The wrappers are the private On... methods further down.
        /// </summary>
        private System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate onBeginRegisterForCallbacksDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate onEndRegisterForCallbacksDelegate;

        private System.Threading.SendOrPostCallback onRegisterForCallbacksCompletedDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate onBeginClearCallbacksDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate onEndClearCallbacksDelegate;

        private System.Threading.SendOrPostCallback onClearCallbacksCompletedDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate onBeginGetConnectingOrConnectedDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate onEndGetConnectingOrConnectedDelegate;

        private System.Threading.SendOrPostCallback onGetConnectingOrConnectedCompletedDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate onBeginGetTokenIDsDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate onEndGetTokenIDsDelegate;

        private System.Threading.SendOrPostCallback onGetTokenIDsCompletedDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate onBeginGetClientIPDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate onEndGetClientIPDelegate;

        private System.Threading.SendOrPostCallback onGetClientIPCompletedDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate onBeginGetManagementIPDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate onEndGetManagementIPDelegate;

        private System.Threading.SendOrPostCallback onGetManagementIPCompletedDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate onBeginGetCipherIDLogDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate onEndGetCipherIDLogDelegate;

        private System.Threading.SendOrPostCallback onGetCipherIDLogCompletedDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate onBeginGetConnectionIndexDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate onEndGetConnectionIndexDelegate;

        private System.Threading.SendOrPostCallback onGetConnectionIndexCompletedDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate onBeginConnectionHuntDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate onEndConnectionHuntDelegate;

        private System.Threading.SendOrPostCallback onConnectionHuntCompletedDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate onBeginCloseConnectionDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate onEndCloseConnectionDelegate;

        private System.Threading.SendOrPostCallback onCloseConnectionCompletedDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate onBeginGetConnectionErrorsDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate onEndGetConnectionErrorsDelegate;

        private System.Threading.SendOrPostCallback onGetConnectionErrorsCompletedDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate onBeginLogApplicationEventDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate onEndLogApplicationEventDelegate;

        private System.Threading.SendOrPostCallback onLogApplicationEventCompletedDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate onBeginsetLogoutOnSessionLockDelegate;

        private System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate onEndsetLogoutOnSessionLockDelegate;

        private System.Threading.SendOrPostCallback onsetLogoutOnSessionLockCompletedDelegate;

        /// <summary>
        /// Completion events for the Async methods, raised once per Async call and only if a
        /// handler is attached when the call completes. Operations with a return value use a typed
        /// args class built from the results array. ClearCallbacks, LogApplicationEvent and
        /// setLogoutOnSessionLock return nothing, so their events use plain
        /// AsyncCompletedEventArgs, which carries only the error, cancel flag and user state.
        /// </summary>
        public event System.EventHandler<RegisterForCallbacksCompletedEventArgs> RegisterForCallbacksCompleted;

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> ClearCallbacksCompleted;

        public event System.EventHandler<GetConnectingOrConnectedCompletedEventArgs> GetConnectingOrConnectedCompleted;

        public event System.EventHandler<GetTokenIDsCompletedEventArgs> GetTokenIDsCompleted;

        public event System.EventHandler<GetClientIPCompletedEventArgs> GetClientIPCompleted;

        public event System.EventHandler<GetManagementIPCompletedEventArgs> GetManagementIPCompleted;

        public event System.EventHandler<GetCipherIDLogCompletedEventArgs> GetCipherIDLogCompleted;

        public event System.EventHandler<GetConnectionIndexCompletedEventArgs> GetConnectionIndexCompleted;

        public event System.EventHandler<ConnectionHuntCompletedEventArgs> ConnectionHuntCompleted;

        public event System.EventHandler<CloseConnectionCompletedEventArgs> CloseConnectionCompleted;

        public event System.EventHandler<GetConnectionErrorsCompletedEventArgs> GetConnectionErrorsCompleted;

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> LogApplicationEventCompleted;

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> setLogoutOnSessionLockCompleted;
        
        /// <summary>
        /// callbackInstance wraps the object that receives calls the service sends back over the
        /// duplex channel. With no endpoint name given, the endpoint settings are read from the
        /// application's configuration.
        /// </summary>
        public RoadWarriorServiceClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance) {
        }
        
        /// <summary>
        /// endpointConfigurationName picks a named client endpoint from configuration. It must
        /// match an endpoint configured for this contract, or construction fails.
        /// </summary>
        public RoadWarriorServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }
        
        /// <summary>
        /// Uses the named configured endpoint but replaces its address with remoteAddress, which is
        /// given here as a string.
        /// </summary>
        public RoadWarriorServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        /// <summary>
        /// Same as the string overload, but the replacement address is already an EndpointAddress,
        /// so it can carry identity or headers built in code.
        /// </summary>
        public RoadWarriorServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        /// <summary>
        /// Skips configuration entirely: the binding and the address both come from the caller. The
        /// binding must support duplex communication for calls back to callbackInstance to work.
        /// </summary>
        public RoadWarriorServiceClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }

        /// <summary>
        /// Blocks the calling thread until the service replies. Communication failures and service
        /// faults surface here as exceptions rather than as a false return.
        /// </summary>
        public bool RegisterForCallbacks() {
            return base.Channel.RegisterForCallbacks();
        }

        /// <summary>
        /// Begin half of the IAsyncResult pattern. callback runs when the reply arrives, and
        /// asyncState comes back on the returned IAsyncResult. That result must later be handed to
        /// EndRegisterForCallbacks to collect the bool.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginRegisterForCallbacks(System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginRegisterForCallbacks(callback, asyncState);
        }
        
        /// <summary>
        /// Collects the reply for an IAsyncResult obtained from BeginRegisterForCallbacks. A failed
        /// call throws here, not in the Begin method.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public bool EndRegisterForCallbacks(System.IAsyncResult result) {
            return base.Channel.EndRegisterForCallbacks(result);
        }
        
        /// <summary>
        /// Adapter with the BeginOperationDelegate shape that InvokeAsync requires. inValues is
        /// always null for this operation because RegisterForCallbacksAsync passes null, so it is
        /// not read.
        /// </summary>
        private System.IAsyncResult OnBeginRegisterForCallbacks(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginRegisterForCallbacks(callback, asyncState);
        }
        
        /// <summary>
        /// Adapter with the EndOperationDelegate shape. InvokeAsync expects results as an object
        /// array, so the bool is boxed into a one-element array, which later arrives as e.Results.
        /// If the End call throws, InvokeAsync reports the exception as e.Error instead of letting
        /// it escape.
        /// </summary>
        private object[] OnEndRegisterForCallbacks(System.IAsyncResult result) {
            bool retVal = this.EndRegisterForCallbacks(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Runs when InvokeAsync reports completion. state is the InvokeAsyncCompletedEventArgs the
        /// base class posts, which is why the cast below is needed. With no handler attached,
        /// nothing is raised, so both the reply and any error go unobserved.
        /// </summary>
        private void OnRegisterForCallbacksCompleted(object state) {
            if ((this.RegisterForCallbacksCompleted != null)) {
                System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs)(state));
                // The typed args are built from the same results array that
                // OnEndRegisterForCallbacks produced, plus the error, cancel flag and the
                // userState passed to RegisterForCallbacksAsync.
                this.RegisterForCallbacksCompleted(this, new RegisterForCallbacksCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Overload with no user state. When several of these calls are outstanding at once, their
        /// completions can't be told apart by UserState.
        /// </summary>
        public void RegisterForCallbacksAsync() {
            this.RegisterForCallbacksAsync(null);
        }
        
        public void RegisterForCallbacksAsync(object userState) {
            // Each delegate is created only on the first Async call and then reused. All three
            // must be non-null before InvokeAsync runs, because it calls each of them in turn.
            if ((this.onBeginRegisterForCallbacksDelegate == null)) {
                this.onBeginRegisterForCallbacksDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate(this.OnBeginRegisterForCallbacks);
            }
            if ((this.onEndRegisterForCallbacksDelegate == null)) {
                this.onEndRegisterForCallbacksDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate(this.OnEndRegisterForCallbacks);
            }
            if ((this.onRegisterForCallbacksCompletedDelegate == null)) {
                this.onRegisterForCallbacksCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnRegisterForCallbacksCompleted);
            }
            // InvokeAsync starts the call through the begin delegate and runs the end delegate
            // when the reply arrives. It then posts the completion delegate through the
            // synchronization context captured when this method ran, so a call started on a UI
            // thread raises its event on that thread. null is passed as inValues because the
            // operation takes no arguments.
            base.InvokeAsync(this.onBeginRegisterForCallbacksDelegate, null, this.onEndRegisterForCallbacksDelegate, this.onRegisterForCallbacksCompletedDelegate, userState);
        }

        /// <summary>
        /// Returns nothing to the caller, but it still waits on the channel call, and failures
        /// still surface as exceptions.
        /// </summary>
        public void ClearCallbacks() {
            base.Channel.ClearCallbacks();
        }
        
        /// <summary>
        /// Begin half for ClearCallbacks. The matching End call must still be made so that errors
        /// are observed.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginClearCallbacks(System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginClearCallbacks(callback, asyncState);
        }
        
        /// <summary>
        /// Has no value to return. Its only effect on the caller is to rethrow a failure from the
        /// call started by BeginClearCallbacks.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndClearCallbacks(System.IAsyncResult result) {
            base.Channel.EndClearCallbacks(result);
        }
        
        /// <summary>
        /// inValues is null here, as for every parameterless operation, and is ignored.
        /// </summary>
        private System.IAsyncResult OnBeginClearCallbacks(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginClearCallbacks(callback, asyncState);
        }
        
        /// <summary>
        /// Nothing to report, so the results array is null. That is why ClearCallbacksCompleted
        /// uses plain AsyncCompletedEventArgs with no Result.
        /// </summary>
        private object[] OnEndClearCallbacks(System.IAsyncResult result) {
            this.EndClearCallbacks(result);
            return null;
        }
        
        /// <summary>
        /// Raised with only the error, cancel flag and user state, since this operation has no
        /// return value.
        /// </summary>
        private void OnClearCallbacksCompleted(object state) {
            if ((this.ClearCallbacksCompleted != null)) {
                System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs)(state));
                this.ClearCallbacksCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Overload that passes a null user state.
        /// </summary>
        public void ClearCallbacksAsync() {
            this.ClearCallbacksAsync(null);
        }
        
        public void ClearCallbacksAsync(object userState) {
            // Delegates are cached on first use, in the same pattern as RegisterForCallbacksAsync.
            if ((this.onBeginClearCallbacksDelegate == null)) {
                this.onBeginClearCallbacksDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate(this.OnBeginClearCallbacks);
            }
            if ((this.onEndClearCallbacksDelegate == null)) {
                this.onEndClearCallbacksDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate(this.OnEndClearCallbacks);
            }
            if ((this.onClearCallbacksCompletedDelegate == null)) {
                this.onClearCallbacksCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnClearCallbacksCompleted);
            }
            // No arguments, so inValues is null. Errors from EndClearCallbacks reach the handler
            // as e.Error.
            base.InvokeAsync(this.onBeginClearCallbacksDelegate, null, this.onEndClearCallbacksDelegate, this.onClearCallbacksCompletedDelegate, userState);
        }

        /// <summary>
        /// Returns the service's bool unchanged. Nothing is cached on the client, so each call is a
        /// separate round trip.
        /// </summary>
        public bool GetConnectingOrConnected() {
            return base.Channel.GetConnectingOrConnected();
        }
        
        /// <summary>
        /// Begin half. The reply is collected with EndGetConnectingOrConnected.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetConnectingOrConnected(System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetConnectingOrConnected(callback, asyncState);
        }
        
        /// <summary>
        /// Returns the bool for the given IAsyncResult, or throws if the call failed.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public bool EndGetConnectingOrConnected(System.IAsyncResult result) {
            return base.Channel.EndGetConnectingOrConnected(result);
        }
        
        /// <summary>
        /// Ignores inValues; the operation takes no input.
        /// </summary>
        private System.IAsyncResult OnBeginGetConnectingOrConnected(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginGetConnectingOrConnected(callback, asyncState);
        }
        
        /// <summary>
        /// Boxes the bool into the one-element results array that is passed to
        /// GetConnectingOrConnectedCompletedEventArgs.
        /// </summary>
        private object[] OnEndGetConnectingOrConnected(System.IAsyncResult result) {
            bool retVal = this.EndGetConnectingOrConnected(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Skipped entirely when no handler is attached.
        /// </summary>
        private void OnGetConnectingOrConnectedCompleted(object state) {
            if ((this.GetConnectingOrConnectedCompleted != null)) {
                System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs)(state));
                this.GetConnectingOrConnectedCompleted(this, new GetConnectingOrConnectedCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetConnectingOrConnectedAsync() {
            this.GetConnectingOrConnectedAsync(null);
        }
        
        /// <summary>
        /// Builds the cached delegates on first use and then starts the call with a null inValues.
        /// </summary>
        public void GetConnectingOrConnectedAsync(object userState) {
            if ((this.onBeginGetConnectingOrConnectedDelegate == null)) {
                this.onBeginGetConnectingOrConnectedDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate(this.OnBeginGetConnectingOrConnected);
            }
            if ((this.onEndGetConnectingOrConnectedDelegate == null)) {
                this.onEndGetConnectingOrConnectedDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate(this.OnEndGetConnectingOrConnected);
            }
            if ((this.onGetConnectingOrConnectedCompletedDelegate == null)) {
                this.onGetConnectingOrConnectedCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetConnectingOrConnectedCompleted);
            }
            base.InvokeAsync(this.onBeginGetConnectingOrConnectedDelegate, null, this.onEndGetConnectingOrConnectedDelegate, this.onGetConnectingOrConnectedCompletedDelegate, userState);
        }

        /// <summary>
        /// Returns the TokenIDs object taken from the service reply. Each call is a separate round
        /// trip, and no copy is kept here.
        /// </summary>
        public TokenIDs GetTokenIDs() {
            return base.Channel.GetTokenIDs();
        }
        
        /// <summary>
        /// Begin half. The result must go to EndGetTokenIDs.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetTokenIDs(System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetTokenIDs(callback, asyncState);
        }
        
        /// <summary>
        /// Produces the TokenIDs reply, or throws if the call failed.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public TokenIDs EndGetTokenIDs(System.IAsyncResult result) {
            return base.Channel.EndGetTokenIDs(result);
        }
        
        /// <summary>
        /// No inputs, so inValues is not read.
        /// </summary>
        private System.IAsyncResult OnBeginGetTokenIDs(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginGetTokenIDs(callback, asyncState);
        }
        
        /// <summary>
        /// The TokenIDs reference becomes results[0]. If the service replies with null, the array
        /// holds a single null element rather than being null itself.
        /// </summary>
        private object[] OnEndGetTokenIDs(System.IAsyncResult result) {
            TokenIDs retVal = this.EndGetTokenIDs(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Passes the results array, error, cancel flag and user state on to
        /// GetTokenIDsCompletedEventArgs.
        /// </summary>
        private void OnGetTokenIDsCompleted(object state) {
            if ((this.GetTokenIDsCompleted != null)) {
                System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs)(state));
                this.GetTokenIDsCompleted(this, new GetTokenIDsCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetTokenIDsAsync() {
            this.GetTokenIDsAsync(null);
        }
        
        /// <summary>
        /// Lazily builds the three delegates, then hands them to InvokeAsync with no inputs.
        /// </summary>
        public void GetTokenIDsAsync(object userState) {
            if ((this.onBeginGetTokenIDsDelegate == null)) {
                this.onBeginGetTokenIDsDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate(this.OnBeginGetTokenIDs);
            }
            if ((this.onEndGetTokenIDsDelegate == null)) {
                this.onEndGetTokenIDsDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate(this.OnEndGetTokenIDs);
            }
            if ((this.onGetTokenIDsCompletedDelegate == null)) {
                this.onGetTokenIDsCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetTokenIDsCompleted);
            }
            base.InvokeAsync(this.onBeginGetTokenIDsDelegate, null, this.onEndGetTokenIDsDelegate, this.onGetTokenIDsCompletedDelegate, userState);
        }

        /// <summary>
        /// Returns the service's string unchanged. This client does no parsing or validation, so
        /// callers receive exactly what was sent, including null.
        /// </summary>
        public string GetClientIP() {
            return base.Channel.GetClientIP();
        }
        
        /// <summary>
        /// Begin half. The string is collected with EndGetClientIP.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetClientIP(System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetClientIP(callback, asyncState);
        }
        
        /// <summary>
        /// Returns the string, or throws if the call failed.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndGetClientIP(System.IAsyncResult result) {
            return base.Channel.EndGetClientIP(result);
        }
        
        /// <summary>
        /// No inputs to unpack.
        /// </summary>
        private System.IAsyncResult OnBeginGetClientIP(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginGetClientIP(callback, asyncState);
        }
        
        /// <summary>
        /// Wraps the string, possibly null, in a one-element results array.
        /// </summary>
        private object[] OnEndGetClientIP(System.IAsyncResult result) {
            string retVal = this.EndGetClientIP(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// No handler attached means the reply is dropped.
        /// </summary>
        private void OnGetClientIPCompleted(object state) {
            if ((this.GetClientIPCompleted != null)) {
                System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs)(state));
                this.GetClientIPCompleted(this, new GetClientIPCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetClientIPAsync() {
            this.GetClientIPAsync(null);
        }
        
        /// <summary>
        /// Same lazy delegate setup; inValues is null.
        /// </summary>
        public void GetClientIPAsync(object userState) {
            if ((this.onBeginGetClientIPDelegate == null)) {
                this.onBeginGetClientIPDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate(this.OnBeginGetClientIP);
            }
            if ((this.onEndGetClientIPDelegate == null)) {
                this.onEndGetClientIPDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate(this.OnEndGetClientIP);
            }
            if ((this.onGetClientIPCompletedDelegate == null)) {
                this.onGetClientIPCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetClientIPCompleted);
            }
            base.InvokeAsync(this.onBeginGetClientIPDelegate, null, this.onEndGetClientIPDelegate, this.onGetClientIPCompletedDelegate, userState);
        }

        /// <summary>
        /// Returns the service's string as-is, with no parsing on the client side.
        /// </summary>
        public string GetManagementIP() {
            return base.Channel.GetManagementIP();
        }
        
        /// <summary>
        /// Begin half; pair it with EndGetManagementIP.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetManagementIP(System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetManagementIP(callback, asyncState);
        }
        
        /// <summary>
        /// Returns the string, or throws if the call failed.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndGetManagementIP(System.IAsyncResult result) {
            return base.Channel.EndGetManagementIP(result);
        }
        
        /// <summary>
        /// inValues is null for this operation and is ignored.
        /// </summary>
        private System.IAsyncResult OnBeginGetManagementIP(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginGetManagementIP(callback, asyncState);
        }
        
        /// <summary>
        /// Places the string in results[0] for GetManagementIPCompletedEventArgs.
        /// </summary>
        private object[] OnEndGetManagementIP(System.IAsyncResult result) {
            string retVal = this.EndGetManagementIP(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Raises GetManagementIPCompleted only when a handler is attached.
        /// </summary>
        private void OnGetManagementIPCompleted(object state) {
            if ((this.GetManagementIPCompleted != null)) {
                System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs)(state));
                this.GetManagementIPCompleted(this, new GetManagementIPCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetManagementIPAsync() {
            this.GetManagementIPAsync(null);
        }
        
        /// <summary>
        /// Delegates are built on first use, and the call carries no inputs.
        /// </summary>
        public void GetManagementIPAsync(object userState) {
            if ((this.onBeginGetManagementIPDelegate == null)) {
                this.onBeginGetManagementIPDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate(this.OnBeginGetManagementIP);
            }
            if ((this.onEndGetManagementIPDelegate == null)) {
                this.onEndGetManagementIPDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate(this.OnEndGetManagementIP);
            }
            if ((this.onGetManagementIPCompletedDelegate == null)) {
                this.onGetManagementIPCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetManagementIPCompleted);
            }
            base.InvokeAsync(this.onBeginGetManagementIPDelegate, null, this.onEndGetManagementIPDelegate, this.onGetManagementIPCompletedDelegate, userState);
        }

        /// <summary>
        /// Returns whatever string the service sends for this operation, without interpreting it.
        /// </summary>
        public string GetCipherIDLog() {
            return base.Channel.GetCipherIDLog();
        }
        
        /// <summary>
        /// Begin half; the reply is read by EndGetCipherIDLog.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetCipherIDLog(System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetCipherIDLog(callback, asyncState);
        }
        
        /// <summary>
        /// Returns the string, or throws if the call failed.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndGetCipherIDLog(System.IAsyncResult result) {
            return base.Channel.EndGetCipherIDLog(result);
        }
        
        /// <summary>
        /// No inputs.
        /// </summary>
        private System.IAsyncResult OnBeginGetCipherIDLog(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginGetCipherIDLog(callback, asyncState);
        }
        
        /// <summary>
        /// Boxes the reply into the results array consumed by the completion handler.
        /// </summary>
        private object[] OnEndGetCipherIDLog(System.IAsyncResult result) {
            string retVal = this.EndGetCipherIDLog(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Builds GetCipherIDLogCompletedEventArgs from the posted completion state.
        /// </summary>
        private void OnGetCipherIDLogCompleted(object state) {
            if ((this.GetCipherIDLogCompleted != null)) {
                System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs)(state));
                this.GetCipherIDLogCompleted(this, new GetCipherIDLogCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetCipherIDLogAsync() {
            this.GetCipherIDLogAsync(null);
        }
        
        /// <summary>
        /// Same three-delegate setup as the other parameterless operations.
        /// </summary>
        public void GetCipherIDLogAsync(object userState) {
            if ((this.onBeginGetCipherIDLogDelegate == null)) {
                this.onBeginGetCipherIDLogDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate(this.OnBeginGetCipherIDLog);
            }
            if ((this.onEndGetCipherIDLogDelegate == null)) {
                this.onEndGetCipherIDLogDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate(this.OnEndGetCipherIDLog);
            }
            if ((this.onGetCipherIDLogCompletedDelegate == null)) {
                this.onGetCipherIDLogCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetCipherIDLogCompleted);
            }
            base.InvokeAsync(this.onBeginGetCipherIDLogDelegate, null, this.onEndGetCipherIDLogDelegate, this.onGetCipherIDLogCompletedDelegate, userState);
        }

        /// <summary>
        /// Returns the service's int directly. This client applies no range check, so any value the
        /// service sends, including negative ones, reaches the caller.
        /// </summary>
        public int GetConnectionIndex() {
            return base.Channel.GetConnectionIndex();
        }
        
        /// <summary>
        /// Begin half; the int is collected with EndGetConnectionIndex.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetConnectionIndex(System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetConnectionIndex(callback, asyncState);
        }
        
        /// <summary>
        /// Returns the int, or throws if the call failed.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public int EndGetConnectionIndex(System.IAsyncResult result) {
            return base.Channel.EndGetConnectionIndex(result);
        }
        
        /// <summary>
        /// inValues is unused because the operation takes no arguments.
        /// </summary>
        private System.IAsyncResult OnBeginGetConnectionIndex(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginGetConnectionIndex(callback, asyncState);
        }
        
        /// <summary>
        /// The int is boxed into results[0]. A consumer must unbox it as int, not as another
        /// numeric type.
        /// </summary>
        private object[] OnEndGetConnectionIndex(System.IAsyncResult result) {
            int retVal = this.EndGetConnectionIndex(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Builds GetConnectionIndexCompletedEventArgs from the posted state.
        /// </summary>
        private void OnGetConnectionIndexCompleted(object state) {
            if ((this.GetConnectionIndexCompleted != null)) {
                System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs)(state));
                this.GetConnectionIndexCompleted(this, new GetConnectionIndexCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetConnectionIndexAsync() {
            this.GetConnectionIndexAsync(null);
        }
        
        /// <summary>
        /// Lazy delegate setup followed by InvokeAsync with no inputs.
        /// </summary>
        public void GetConnectionIndexAsync(object userState) {
            if ((this.onBeginGetConnectionIndexDelegate == null)) {
                this.onBeginGetConnectionIndexDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate(this.OnBeginGetConnectionIndex);
            }
            if ((this.onEndGetConnectionIndexDelegate == null)) {
                this.onEndGetConnectionIndexDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate(this.OnEndGetConnectionIndex);
            }
            if ((this.onGetConnectionIndexCompletedDelegate == null)) {
                this.onGetConnectionIndexCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetConnectionIndexCompleted);
            }
            base.InvokeAsync(this.onBeginGetConnectionIndexDelegate, null, this.onEndGetConnectionIndexDelegate, this.onGetConnectionIndexCompletedDelegate, userState);
        }

        /// <summary>
        /// Sends the token info and both lists to the service and returns its int reply. This is
        /// the only operation here with more than one input.
        /// </summary>
        public int ConnectionHunt(TokenInfo profile_info, System.Collections.Generic.List<ConnectionInfo> connection_infos, System.Collections.Generic.List<AlgorithmInfo> algorithm_infos) {
            return base.Channel.ConnectionHunt(profile_info, connection_infos, algorithm_infos);
        }
        
        /// <summary>
        /// The three inputs come before the usual callback and state arguments.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginConnectionHunt(TokenInfo profile_info, System.Collections.Generic.List<ConnectionInfo> connection_infos, System.Collections.Generic.List<AlgorithmInfo> algorithm_infos, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginConnectionHunt(profile_info, connection_infos, algorithm_infos, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the int reply, or throws if the call failed.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public int EndConnectionHunt(System.IAsyncResult result) {
            return base.Channel.EndConnectionHunt(result);
        }
        
        /// <summary>
        /// Unpacks inValues in exactly the order ConnectionHuntAsync packs them: index 0 is
        /// profile_info, 1 is connection_infos, 2 is algorithm_infos. If one side is reordered
        /// without the other, these casts throw InvalidCastException for non-null values.
        /// </summary>
        private System.IAsyncResult OnBeginConnectionHunt(object[] inValues, System.AsyncCallback callback, object asyncState) {
            TokenInfo profile_info = ((TokenInfo)(inValues[0]));
            System.Collections.Generic.List<ConnectionInfo> connection_infos = ((System.Collections.Generic.List<ConnectionInfo>)(inValues[1]));
            System.Collections.Generic.List<AlgorithmInfo> algorithm_infos = ((System.Collections.Generic.List<AlgorithmInfo>)(inValues[2]));
            return this.BeginConnectionHunt(profile_info, connection_infos, algorithm_infos, callback, asyncState);
        }
        
        /// <summary>
        /// The int reply is boxed into a one-element results array.
        /// </summary>
        private object[] OnEndConnectionHunt(System.IAsyncResult result) {
            int retVal = this.EndConnectionHunt(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Passes the results, error, cancel flag and user state to
        /// ConnectionHuntCompletedEventArgs.
        /// </summary>
        private void OnConnectionHuntCompleted(object state) {
            if ((this.ConnectionHuntCompleted != null)) {
                System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs)(state));
                this.ConnectionHuntCompleted(this, new ConnectionHuntCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Forwards the three inputs with a null user state.
        /// </summary>
        public void ConnectionHuntAsync(TokenInfo profile_info, System.Collections.Generic.List<ConnectionInfo> connection_infos, System.Collections.Generic.List<AlgorithmInfo> algorithm_infos) {
            this.ConnectionHuntAsync(profile_info, connection_infos, algorithm_infos, null);
        }
        
        /// <summary>
        /// The delegates are cached as for every other operation. The inputs are packed into
        /// inValues rather than captured by the delegates, which is why a single cached begin
        /// wrapper serves calls with different arguments.
        /// </summary>
        public void ConnectionHuntAsync(TokenInfo profile_info, System.Collections.Generic.List<ConnectionInfo> connection_infos, System.Collections.Generic.List<AlgorithmInfo> algorithm_infos, object userState) {
            if ((this.onBeginConnectionHuntDelegate == null)) {
                this.onBeginConnectionHuntDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate(this.OnBeginConnectionHunt);
            }
            if ((this.onEndConnectionHuntDelegate == null)) {
                this.onEndConnectionHuntDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate(this.OnEndConnectionHunt);
            }
            if ((this.onConnectionHuntCompletedDelegate == null)) {
                this.onConnectionHuntCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnConnectionHuntCompleted);
            }
            // Packs the inputs into a fresh three-element array in the order OnBeginConnectionHunt
            // reads them back.
            base.InvokeAsync(this.onBeginConnectionHuntDelegate, new object[] {
                        profile_info,
                        connection_infos,
                        algorithm_infos}, this.onEndConnectionHuntDelegate, this.onConnectionHuntCompletedDelegate, userState);
        }

        /// <summary>
        /// Returns the service's bool for closing its connection. The client channel itself stays
        /// open; this is an ordinary service operation, not ClientBase.Close.
        /// </summary>
        public bool CloseConnection() {
            return base.Channel.CloseConnection();
        }
        
        /// <summary>
        /// Begin half; pair it with EndCloseConnection.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginCloseConnection(System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginCloseConnection(callback, asyncState);
        }
        
        /// <summary>
        /// Returns the bool, or throws if the call failed.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public bool EndCloseConnection(System.IAsyncResult result) {
            return base.Channel.EndCloseConnection(result);
        }
        
        /// <summary>
        /// No inputs to read from inValues.
        /// </summary>
        private System.IAsyncResult OnBeginCloseConnection(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginCloseConnection(callback, asyncState);
        }
        
        /// <summary>
        /// The bool is boxed into results[0].
        /// </summary>
        private object[] OnEndCloseConnection(System.IAsyncResult result) {
            bool retVal = this.EndCloseConnection(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Skipped when CloseConnectionCompleted has no handler.
        /// </summary>
        private void OnCloseConnectionCompleted(object state) {
            if ((this.CloseConnectionCompleted != null)) {
                System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs)(state));
                this.CloseConnectionCompleted(this, new CloseConnectionCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void CloseConnectionAsync() {
            this.CloseConnectionAsync(null);
        }
        
        /// <summary>
        /// Same lazy delegate setup, with no inputs.
        /// </summary>
        public void CloseConnectionAsync(object userState) {
            if ((this.onBeginCloseConnectionDelegate == null)) {
                this.onBeginCloseConnectionDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate(this.OnBeginCloseConnection);
            }
            if ((this.onEndCloseConnectionDelegate == null)) {
                this.onEndCloseConnectionDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate(this.OnEndCloseConnection);
            }
            if ((this.onCloseConnectionCompletedDelegate == null)) {
                this.onCloseConnectionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCloseConnectionCompleted);
            }
            base.InvokeAsync(this.onBeginCloseConnectionDelegate, null, this.onEndCloseConnectionDelegate, this.onCloseConnectionCompletedDelegate, userState);
        }

        /// <summary>
        /// Returns the list the service sends. This client passes it on unchanged, whether it is
        /// empty or null.
        /// </summary>
        public System.Collections.Generic.List<ConnectionErrorTypes> GetConnectionErrors() {
            return base.Channel.GetConnectionErrors();
        }
        
        /// <summary>
        /// Begin half; the list is collected with EndGetConnectionErrors.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetConnectionErrors(System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetConnectionErrors(callback, asyncState);
        }
        
        /// <summary>
        /// Returns the list, or throws if the call failed.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.Collections.Generic.List<ConnectionErrorTypes> EndGetConnectionErrors(System.IAsyncResult result) {
            return base.Channel.EndGetConnectionErrors(result);
        }
        
        /// <summary>
        /// inValues is not used.
        /// </summary>
        private System.IAsyncResult OnBeginGetConnectionErrors(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginGetConnectionErrors(callback, asyncState);
        }
        
        /// <summary>
        /// The whole list becomes the single element of the results array, so results has length
        /// one however many errors the list holds.
        /// </summary>
        private object[] OnEndGetConnectionErrors(System.IAsyncResult result) {
            System.Collections.Generic.List<ConnectionErrorTypes> retVal = this.EndGetConnectionErrors(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Builds GetConnectionErrorsCompletedEventArgs from the posted state.
        /// </summary>
        private void OnGetConnectionErrorsCompleted(object state) {
            if ((this.GetConnectionErrorsCompleted != null)) {
                System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs)(state));
                this.GetConnectionErrorsCompleted(this, new GetConnectionErrorsCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetConnectionErrorsAsync() {
            this.GetConnectionErrorsAsync(null);
        }
        
        /// <summary>
        /// Delegates are created once; the call carries no inputs.
        /// </summary>
        public void GetConnectionErrorsAsync(object userState) {
            if ((this.onBeginGetConnectionErrorsDelegate == null)) {
                this.onBeginGetConnectionErrorsDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate(this.OnBeginGetConnectionErrors);
            }
            if ((this.onEndGetConnectionErrorsDelegate == null)) {
                this.onEndGetConnectionErrorsDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate(this.OnEndGetConnectionErrors);
            }
            if ((this.onGetConnectionErrorsCompletedDelegate == null)) {
                this.onGetConnectionErrorsCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetConnectionErrorsCompleted);
            }
            base.InvokeAsync(this.onBeginGetConnectionErrorsDelegate, null, this.onEndGetConnectionErrorsDelegate, this.onGetConnectionErrorsCompletedDelegate, userState);
        }

        /// <summary>
        /// Sends ev_log to the service. There is no return value, but failures still surface as
        /// exceptions.
        /// </summary>
        public void LogApplicationEvent(EventLogMsg ev_log) {
            base.Channel.LogApplicationEvent(ev_log);
        }
        
        /// <summary>
        /// Begin half taking ev_log. The End call is still needed to observe errors.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginLogApplicationEvent(EventLogMsg ev_log, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginLogApplicationEvent(ev_log, callback, asyncState);
        }
        
        /// <summary>
        /// Returns nothing; it rethrows a failure of the call started by BeginLogApplicationEvent.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndLogApplicationEvent(System.IAsyncResult result) {
            base.Channel.EndLogApplicationEvent(result);
        }
        
        /// <summary>
        /// Reads the single input from index 0, matching the one-element array built in
        /// LogApplicationEventAsync.
        /// </summary>
        private System.IAsyncResult OnBeginLogApplicationEvent(object[] inValues, System.AsyncCallback callback, object asyncState) {
            EventLogMsg ev_log = ((EventLogMsg)(inValues[0]));
            return this.BeginLogApplicationEvent(ev_log, callback, asyncState);
        }
        
        /// <summary>
        /// No reply, so the results array is null and the completion event gets plain
        /// AsyncCompletedEventArgs.
        /// </summary>
        private object[] OnEndLogApplicationEvent(System.IAsyncResult result) {
            this.EndLogApplicationEvent(result);
            return null;
        }
        
        /// <summary>
        /// Raised with only the error, cancel flag and user state.
        /// </summary>
        private void OnLogApplicationEventCompleted(object state) {
            if ((this.LogApplicationEventCompleted != null)) {
                System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs)(state));
                this.LogApplicationEventCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Forwards ev_log with a null user state.
        /// </summary>
        public void LogApplicationEventAsync(EventLogMsg ev_log) {
            this.LogApplicationEventAsync(ev_log, null);
        }
        
        /// <summary>
        /// The cached delegates serve every call; ev_log travels in inValues.
        /// </summary>
        public void LogApplicationEventAsync(EventLogMsg ev_log, object userState) {
            if ((this.onBeginLogApplicationEventDelegate == null)) {
                this.onBeginLogApplicationEventDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate(this.OnBeginLogApplicationEvent);
            }
            if ((this.onEndLogApplicationEventDelegate == null)) {
                this.onEndLogApplicationEventDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate(this.OnEndLogApplicationEvent);
            }
            if ((this.onLogApplicationEventCompletedDelegate == null)) {
                this.onLogApplicationEventCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnLogApplicationEventCompleted);
            }
            // A one-element inValues array carrying ev_log, read back at index 0.
            base.InvokeAsync(this.onBeginLogApplicationEventDelegate, new object[] {
                        ev_log}, this.onEndLogApplicationEventDelegate, this.onLogApplicationEventCompletedDelegate, userState);
        }

        /// <summary>
        /// Passes the logouts flag to the service. The lower-case name matches the contract member
        /// this class implements, so the Begin, End, Async and Completed names keep the same
        /// casing.
        /// </summary>
        public void setLogoutOnSessionLock(bool logouts) {
            base.Channel.setLogoutOnSessionLock(logouts);
        }
        
        /// <summary>
        /// Begin half taking the flag before the callback and state.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginsetLogoutOnSessionLock(bool logouts, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginsetLogoutOnSessionLock(logouts, callback, asyncState);
        }
        
        /// <summary>
        /// Returns nothing; it throws if the call failed.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndsetLogoutOnSessionLock(System.IAsyncResult result) {
            base.Channel.EndsetLogoutOnSessionLock(result);
        }
        
        /// <summary>
        /// The flag arrives boxed in inValues[0]. The (bool) unbox succeeds only because
        /// setLogoutOnSessionLockAsync always stores a bool there; a null or other type would
        /// throw.
        /// </summary>
        private System.IAsyncResult OnBeginsetLogoutOnSessionLock(object[] inValues, System.AsyncCallback callback, object asyncState) {
            bool logouts = ((bool)(inValues[0]));
            return this.BeginsetLogoutOnSessionLock(logouts, callback, asyncState);
        }
        
        /// <summary>
        /// No reply, so the results array is null.
        /// </summary>
        private object[] OnEndsetLogoutOnSessionLock(System.IAsyncResult result) {
            this.EndsetLogoutOnSessionLock(result);
            return null;
        }
        
        /// <summary>
        /// Raises setLogoutOnSessionLockCompleted with plain AsyncCompletedEventArgs when a handler
        /// is attached.
        /// </summary>
        private void OnsetLogoutOnSessionLockCompleted(object state) {
            if ((this.setLogoutOnSessionLockCompleted != null)) {
                System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IRoadWarriorService>.InvokeAsyncCompletedEventArgs)(state));
                this.setLogoutOnSessionLockCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Forwards the flag with a null user state.
        /// </summary>
        public void setLogoutOnSessionLockAsync(bool logouts) {
            this.setLogoutOnSessionLockAsync(logouts, null);
        }
        
        /// <summary>
        /// Same lazy delegate caching as the other operations.
        /// </summary>
        public void setLogoutOnSessionLockAsync(bool logouts, object userState) {
            if ((this.onBeginsetLogoutOnSessionLockDelegate == null)) {
                this.onBeginsetLogoutOnSessionLockDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.BeginOperationDelegate(this.OnBeginsetLogoutOnSessionLock);
            }
            if ((this.onEndsetLogoutOnSessionLockDelegate == null)) {
                this.onEndsetLogoutOnSessionLockDelegate = new System.ServiceModel.ClientBase<IRoadWarriorService>.EndOperationDelegate(this.OnEndsetLogoutOnSessionLock);
            }
            if ((this.onsetLogoutOnSessionLockCompletedDelegate == null)) {
                this.onsetLogoutOnSessionLockCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnsetLogoutOnSessionLockCompleted);
            }
            // Boxes the bool into the one-element array that OnBeginsetLogoutOnSessionLock
            // unboxes.
            base.InvokeAsync(this.onBeginsetLogoutOnSessionLockDelegate, new object[] {
                        logouts}, this.onEndsetLogoutOnSessionLockDelegate, this.onsetLogoutOnSessionLockCompletedDelegate, userState);
        }
    }
}
