/*
 * Talks to the local Road Warrior Windows service over a WCF client to start and stop VPN
 * connections and read their state, copying the results into ApplicationContext.Instance. Every
 * request goes through a ServiceCommsWrapper overload. It calls ConnectToService to make sure the
 * service is running and the shared client is usable, makes the call, and sends any exception to
 * ServiceError. ServiceError aborts and drops the client, so the next request builds a new one,
 * and rolls back any busy connect state. Connection hunts and disconnects are asynchronous: their
 * outcomes arrive in ConnectionHuntCallback and CloseConnectionCallback, which set the connect
 * state, and the hunt callback may itself call Disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using BuddyData;
using BuddyData.PKI;
using BuddyUI;
using BuddyUI.RoadWarriorService;
using BuddyData.Algorithms;
using Properties = BuddyUI.Properties;

namespace BuddyOperation
{
    static class ServiceComms
    {
        /// <summary>
        /// Names the request a wrapper overload should make; each overload acts only on the
        /// commands it tests for and returns null for the rest.
        /// </summary>
        private enum ServiceCommands
        {
            GetConnectingOrConnected,
            GetTokenIDs,
            GetClientIP,
            GetManagementIP,
            GetCipherIDLog,
            ConnectionHunt,
            Disconnect,
            ConnectionErrors,
            GetConnectionIndex,
            LogApplicationEvent,
            DisconnectOnSessionLock
        }


        /// <summary>
        /// The one client shared by all calls. Null means none exists yet, or ServiceError or
        /// DisconnectFromService dropped the last one; ConnectToService then builds a new one.
        /// </summary>
        private static RoadWarriorServiceClient client;

        public static bool GetConnectingOrConnected()
        {
            object value = ServiceCommsWrapper(ServiceCommands.GetConnectingOrConnected);
            // A failed call makes the wrapper return null, which counts as neither connecting nor
            // connected.
            return value != null && (bool)value;
        }

        public static void StartConnectionHunt(ConnectionToken token)
        {
            //update lock setting before we attempt VPN connect. If we do it at the end of authentication method it can cause the VPN to connect and
            //then disconnect right away as IP-G is trying to create VPN session.
            changeLockSetting();
            // Only sends the request; the service's answer arrives later in
            // ConnectionHuntCallback.
            ServiceCommsWrapper(ServiceCommands.ConnectionHunt, GenerateTokenInfo(token), GenerateConnectionInfo(token.Profile), GenerateAlgorithmInfo(token));
            // A non-null client means no ServiceError ran during the send, so the state becomes
            // BusyConnecting. After a failure, ServiceError has already set the state and the
            // error status.
            if (client != null)
                ApplicationContext.Instance.ConnectState = ApplicationContext.ConnectStates.BusyConnecting;
        }


        /// <summary>
        /// Reads the assigned IP, management IP and cipher name from the service, but only while
        /// Connected; a failed call stores null.
        /// </summary>
        public static void GetConnectionInfo(AlgorithmCollection algorithmStore)
        {
            if (ApplicationContext.Instance.ConnectState != ApplicationContext.ConnectStates.Connected)
                return;

            ApplicationContext.Instance.AssignedIP = (string)ServiceCommsWrapper(ServiceCommands.GetClientIP);
            ApplicationContext.Instance.ManagementIP = (string)ServiceCommsWrapper(ServiceCommands.GetManagementIP);
            // The cipher log string is matched first against the custom algorithms passed in. When
            // that gives no name, it is matched against the built-in collection, which asks the
            // service for the log string a second time.
            var algoName = algorithmStore.getCustomAlgorithmNameFromLogString((string)ServiceCommsWrapper(ServiceCommands.GetCipherIDLog));
            if (string.IsNullOrEmpty(algoName))
                algoName = BuddyData.Algorithms.BuiltInAlgorithmCollection.Instance.getAlgorithmNameFromLogString((string)ServiceCommsWrapper(ServiceCommands.GetCipherIDLog));
            ApplicationContext.Instance.CipherName = algoName;
        }

        public static List<ConnectionError> GetConnectionErrors()
        {
            List<ConnectionError> connErrors = new List<ConnectionError>();
            // A null result from a failed call is treated as an empty list, so the method then
            // returns no errors.
            foreach (ConnectionErrorTypes error in (List<ConnectionErrorTypes>)ServiceCommsWrapper(ServiceCommands.ConnectionErrors) ?? new List<ConnectionErrorTypes>())
            {
                // Each error type becomes one message, with two exceptions: NO_PUSH_REPLY adds two
                // warnings, and PROXY_POLL is shown only when a proxy is configured. Types not
                // listed add nothing.
                switch (error)
                {
                    case ConnectionErrorTypes.TLS_INVALID_CA:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorINVALID_CA });
                        break;
                    case ConnectionErrorTypes.TLS_INVALID_CERTIFICATE:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorINVALID_CERTIFICATE });
                        break;
                    case ConnectionErrorTypes.TLS_CIPHER_MISMATCH:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorCIPHER_MISMATCH });
                        break;
                    case ConnectionErrorTypes.TLS_LOCAL_SIGN:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorSIGN_ERROR });
                        break;
                    case ConnectionErrorTypes.TLS_UNKNOWN:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorTLS_UNKNOWN });
                        break;
                    case ConnectionErrorTypes.INVALID_PROTOCOL:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorINVALID_PROTOCOL });
                        break;
                    case ConnectionErrorTypes.PUSHED_CONFIG_CIPHER_NOT_ALLOWED:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorCONFIG_CIPHER_NOT_ALLOWED });
                        break;
                    case ConnectionErrorTypes.PUSHED_CONFIG_ERROR:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorPUSHED_CONFIG_ERROR });
                        break;
                    case ConnectionErrorTypes.NO_PUSH_REPLY:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorNO_PUSH_REPLY, Icon = ConnectionError.ErrorLevel.Warn });
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorNO_PUSH_REPLY2, Icon = ConnectionError.ErrorLevel.Warn });
                        break;
                    case ConnectionErrorTypes.DATA_CHANNEL_CIPHER_INIT:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorINTERNAL });
                        break;
                    case ConnectionErrorTypes.SERVER_POLL:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorSERVER_POLL });
                        break;
                    case ConnectionErrorTypes.PROXY_POLL:
                        if (BuddySettings.Instance.ProxyType != BuddySettings.ProxyTypes.NoProxy)
                            connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorPROXY_POLL });
                        break;
                    case ConnectionErrorTypes.HOSTNAME_RESOLVE:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorHOSTNAME_RESOLVE });
                        break;
                    case ConnectionErrorTypes.DNS_UNREACHABLE:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorDNS_UNREACHABLE });
                        break;
                    case ConnectionErrorTypes.TAP_ADAPTER_UNAVIALABLE:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorTAP_UNAVAILABLE, Icon = ConnectionError.ErrorLevel.Info });
                        break;
                    case ConnectionErrorTypes.UNKOWN_ERROR:
                        connErrors.Add(new ConnectionError() { ErrorMessage = Properties.Resources.srvConnErrorINTERNAL });
                        break;
                    default:
                        break;
                }
            }
            return connErrors;
        }


        /// <summary>
        /// Packs the token's IDs, key, certificates and algorithm path into the form the service
        /// call takes.
        /// </summary>
        private static TokenInfo GenerateTokenInfo(ConnectionToken token)
        {
            String certChain = String.Empty;
            BuddyData.PKI.Certificate chainCert = token.Certificate;
            // Walks up the issuer chain, appending each certificate that has an issuer, so the one
            // without an issuer is left out. For a chain of leaf, intermediate and root, CertPEM
            // holds the leaf and intermediate PEMs, each followed by a newline. A certificate with
            // no issuer gives an empty CertPEM.
            while(chainCert.Issuer != null)
            {
                certChain += chainCert.LocalCertPEM + "\n";
                chainCert = chainCert.Issuer;
            }
            return new TokenInfo()
            {
                IDs = new TokenIDs()
                {
                    ProfileID = token.Profile.ProfileID,
                    CertificateID = token.Certificate.CertID,
                    SystemID = token.System.ID
                },
                CaPEM = token.Certificate.getTopOfChain().LocalCertPEM,
                CertPEM = certChain,
                KeyPEM = token.Certificate.LocalKeyPEM,
                KeyXML = token.Certificate.LocalKeyXML,
                AlgorithmsPath = token.Certificate.getAlgorithmCollectionPath(token.System.ID)
            };
        }
        /// <summary>
        /// Builds one ConnectionInfo per connection, in the same ordered list that ConnectionLog
        /// indexes into, so positions line up.
        /// </summary>
        private static List<ConnectionInfo> GenerateConnectionInfo(Profile prof)
        {
            List<ConnectionInfo> conns = new List<ConnectionInfo>();
            foreach (Connection conn in prof.getOrderedConnections())
            {
                ConnectionInfo currentConn = new ConnectionInfo()
                {
                    GatewayAddress = conn.GatewayAddress, 
                    ProtocolIsTcp = conn.Protocol == Connection.Protocols.TCP,
                    Port = conn.PortString, 
                    ServerPollTimeout = BuddySettings.Instance.ServerPollTimeout,
                    MaxConnectionRetry = BuddySettings.Instance.MaxConnectionRetry,
                    RetryWaitTimeout = BuddySettings.Instance.RetryWaitTimeout
                };
                // Proxy handling for each connection: NoProxy disables it. System asks
                // UtilityFunctions.GetProxy for this gateway and disables the proxy when none is
                // found. Any other type uses the manual address and port from settings.
                if (BuddySettings.Instance.ProxyType == BuddySettings.ProxyTypes.NoProxy)
                    currentConn.ProxyIsEnabled = false;
                else
                {
                    currentConn.ProxyIsEnabled = true;
                    if (BuddySettings.Instance.ProxyType == BuddySettings.ProxyTypes.System)
                    {
                        // An exception from the system proxy lookup is ignored, and the connection
                        // is still added to the list.
                        try
                        {
                            string proxyAddress;
                            int proxyPort;
                            if (UtilityFunctions.GetProxy(conn.GatewayAddress, out proxyAddress, out proxyPort))
                            {
                                currentConn.ProxyAddress = proxyAddress;
                                currentConn.ProxyPort = proxyPort.ToString();
                                currentConn.ProxyIsHttp = true;
                                Logging.AppLogInformation(Properties.Resources.logProfileProxyOk + proxyAddress + ":" + proxyPort.ToString());
                            }
                            else
                                currentConn.ProxyIsEnabled = false;
                        }
                        catch
                        { }
                    }
                    else
                    {
                        currentConn.ProxyAddress = BuddySettings.Instance.ProxyAddress;
                        currentConn.ProxyPort = BuddySettings.Instance.ProxyPort.ToString();
                        // Manual proxies are HTTP unless the type is ManualSocks.
                        currentConn.ProxyIsHttp = (BuddySettings.Instance.ProxyType != BuddySettings.ProxyTypes.ManualSocks);
                        Logging.AppLogInformation(Properties.Resources.logProfileManualProxyOk + BuddySettings.Instance.ProxyAddress + ":" + BuddySettings.Instance.ProxyPort.ToString());
                    }
                }
                conns.Add(currentConn);
            }
            return conns;
        }

        /// <summary>
        /// Lists the algorithms the service may use: first the certificate store's algorithms whose
        /// UUID appears in the system's AlgorithmIDs, then every built-in algorithm.
        /// </summary>
        private static List<AlgorithmInfo> GenerateAlgorithmInfo(BuddyData.ConnectionToken token)
        {
            var cert = token.Certificate;
            var usedIDs = token.System.AlgorithmIDs;
            var retVal = new List<AlgorithmInfo>();

            foreach (Algorithm algo in cert.getAlgorithmStore())
                if (usedIDs.Contains(algo.UUID))
                    retVal.Add(new AlgorithmInfo()
                    {
                        Name = algo.Name,
                        KeyLength = algo.KeyLength,
                        CipherModeIsGCM = algo.CipherMode == BuddyData.Algorithms.AlgorithmDefinitions.CipherModes.GCM,
                        IsBuiltIn = algo.BuiltIn
                    });

            foreach (Algorithm algo in BuiltInAlgorithmCollection.Instance)
                retVal.Add(new AlgorithmInfo()
                {
                        Name = algo.Name,
                        KeyLength = algo.KeyLength,
                        CipherModeIsGCM = algo.CipherMode == BuddyData.Algorithms.AlgorithmDefinitions.CipherModes.GCM,
                        IsBuiltIn = algo.BuiltIn
                });
            return retVal;
        }

        /// <summary>
        /// Receives the service's answer to ConnectionHuntAsync. Reading e.Result rethrows any
        /// error the call ended with as a TargetInvocationException; the catch below hands it to
        /// ServiceError.
        /// </summary>
        private static void ConnectionHuntCallback(object sender, ConnectionHuntCompletedEventArgs e)
        {
            try
            {
                switch (e.Result)
                {
                    // 0 ends the hunt as disconnected and clears the certificate data.
                    case 0:
                        ApplicationContext.Instance.ConnectState = ApplicationContext.ConnectStates.Disconnected;
                        CertificateCollection.Instance.clearAllCertificateData();
                        break;
                    case 1:
                        ApplicationContext.Instance.ConnectState = ApplicationContext.ConnectStates.BusyConnecting;
                        break;
                    // 2 means the connection is established, so the connection index is fetched.
                    // An index of -1, which a failed fetch also gives, is treated as out of sync
                    // and leads to a disconnect.
                    case 2:
                        GetCurrentConnectionIndex();
                        if (ApplicationContext.Instance.ConnectionIndex == -1)
                        {
                            ApplicationContext.Instance.ConnectState = ApplicationContext.ConnectStates.BusyDisconnecting;
                            Logging.AppLogError(Properties.Resources.srvConnHuntSyncError);
                            Disconnect();
                        }
                        else
                        {
                            Logging.AppLogWarning(Properties.Resources.srvConnHuntEstablishedWarn);
                            ApplicationContext.Instance.ConnectState = ApplicationContext.ConnectStates.Connected;
                        }
                        break;
                    // -1 and any unlisted result log an error and disconnect; for an unlisted
                    // result the log text includes the code.
                    case -1:
                        ApplicationContext.Instance.ConnectState = ApplicationContext.ConnectStates.BusyDisconnecting;
                        Logging.AppLogError(Properties.Resources.srvConnHuntTcpClientError);
                        Disconnect();
                        break;
                    default:
                        ApplicationContext.Instance.ConnectState = ApplicationContext.ConnectStates.BusyDisconnecting;
                        Logging.AppLogError(Properties.Resources.srvConnHuntSyncError + ": " + e.Result.ToString());
                        Disconnect();
                        break;
                }
            }
            catch (Exception ex)
            {
                ServiceError(ex);
            }
        }

        /// <summary>
        /// Stores the service's current connection index in ApplicationContext, or -1 when the call
        /// fails and returns null.
        /// </summary>
        public static void GetCurrentConnectionIndex()
        {
            ServiceCommsWrapper(ServiceCommands.GetConnectionIndex);
            ApplicationContext.Instance.ConnectionIndex = (int?)ServiceCommsWrapper(ServiceCommands.GetConnectionIndex) ?? -1;
        }

        /// <summary>
        /// Asks the service to close only when the state is not already Disconnected, and marks it
        /// BusyDisconnecting until CloseConnectionCallback sets Disconnected. The certificate data
        /// is cleared in every case.
        /// </summary>
        public static void Disconnect()
        {
            if (ApplicationContext.Instance.ConnectState != ApplicationContext.ConnectStates.Disconnected)
            {
                ServiceCommsWrapper(ServiceCommands.Disconnect);
                ApplicationContext.Instance.ConnectState = ApplicationContext.ConnectStates.BusyDisconnecting;
            }
            CertificateCollection.Instance.clearAllCertificateData();
        }

        /// <summary>
        /// Sends the entry to the service through the client; a failure is handled by ServiceError
        /// like any other request.
        /// </summary>
        public static void NewEventLog(EventLogEntryType log_type, string class_id, string function_id, string event_description)
        {
            EventLogMsg log_message = new EventLogMsg() { LogType = log_type, ClassID = class_id, FunctionID = function_id, EventDescription = event_description };
            ServiceCommsWrapper(ServiceCommands.LogApplicationEvent, log_message);
        }

        /// <summary>
        /// Pushes the current DisconnectOnLock setting to the service.
        /// </summary>
        public static void changeLockSetting()
        {
            ServiceCommsWrapper(ServiceCommands.DisconnectOnSessionLock, BuddySettings.Instance.DisconnectOnLock);
        }

        /// <summary>
        /// Finishes a disconnect. If the state is not already Disconnected, it sets it so, posts a
        /// balloon and a status, logs the event and clears certificate data. When the state is
        /// already Disconnected nothing happens, so no second balloon appears.
        /// </summary>
        private static void CloseConnectionCallback(object sender, CloseConnectionCompletedEventArgs e)
        {
            try
            {
                if (ApplicationContext.Instance.ConnectState != ApplicationContext.ConnectStates.Disconnected)
                {
                    ApplicationContext.Instance.ConnectState = ApplicationContext.ConnectStates.Disconnected;
                    ApplicationContext.Instance.NewBalloon = new ApplicationContext.BalloonInfo()
                    {
                        title = Properties.Resources.srvConnStatusDISCONNECTED,
                        message = Properties.Resources.balMainDisconnectedBody,
                        icon = BuddyStatusIcon.Icons.Info
                    };
                    ApplicationContext.Instance.ConnectStatus = new ApplicationContext.ConnectStatuses() { Status = Properties.Resources.srvConnStatusDISCONNECTED };
                    Logging.AppLogInformation(Properties.Resources.srvConnStatusDISCONNECTED);
                    CertificateCollection.Instance.clearAllCertificateData();
                }
            }
            catch (Exception ex)
            {
                ServiceError(ex);
            }
        }

        /// <summary>
        /// Makes sure the service is running and a usable client exists. A failed PrepareService is
        /// reported to ServiceError as a timeout. A new client is built when none exists or the
        /// current one is Faulted; a faulted client is closed or aborted first. Both completion
        /// handlers are attached before RegisterForCallbacks.
        /// </summary>
        private static bool ConnectToService()
        {
            if (!PrepareService())
            {
                ServiceError(new System.ServiceProcess.TimeoutException());
                return false;
            }
            if (client == null)
            {
                client = new RoadWarriorServiceClient(new InstanceContext(new ServiceCallbackHandler()));
                client.ConnectionHuntCompleted += ConnectionHuntCallback;
                client.CloseConnectionCompleted += CloseConnectionCallback;
                client.RegisterForCallbacks();
            }
            else
            {
                if (client.State == CommunicationState.Faulted)
                {
                    DisconnectFromService();
                    client = new RoadWarriorServiceClient(new InstanceContext(new ServiceCallbackHandler()));
                    client.ConnectionHuntCompleted += ConnectionHuntCallback;
                    client.CloseConnectionCompleted += CloseConnectionCallback;
                    client.RegisterForCallbacks();
                }
            }
            return true;
        }

        /// <summary>
        /// Handles the commands that take no argument and returns the boxed result. Disconnect only
        /// starts CloseConnectionAsync, whose outcome arrives in CloseConnectionCallback. It
        /// returns null for Disconnect, for commands not tested, when the service can't be reached,
        /// and after any exception.
        /// </summary>
        private static object ServiceCommsWrapper(ServiceCommands command)
        {
            try
            {
                if (ConnectToService())
                {
                    switch (command)
                    {
                        case ServiceCommands.GetConnectingOrConnected:
                            return client.GetConnectingOrConnected();
                        case ServiceCommands.GetTokenIDs:
                            return client.GetTokenIDs();
                        case ServiceCommands.GetClientIP:
                            return client.GetClientIP();
                        case ServiceCommands.GetManagementIP:
                            return client.GetManagementIP();
                        case ServiceCommands.GetCipherIDLog:
                            return client.GetCipherIDLog();
                        case ServiceCommands.ConnectionErrors:
                            return client.GetConnectionErrors();
                        case ServiceCommands.GetConnectionIndex:
                            return client.GetConnectionIndex();
                        case ServiceCommands.Disconnect:
                            client.CloseConnectionAsync();
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceError(ex);
            }
            return null;
        }
        /// <summary>
        /// Acts only on ConnectionHunt, whose call is asynchronous; the return value is null on
        /// every path.
        /// </summary>
        private static object ServiceCommsWrapper(ServiceCommands command, TokenInfo profile_info, List<ConnectionInfo> connection_infos, List<AlgorithmInfo> algorithm_infos)
        {
            try
            {
                if (ConnectToService())
                {
                    if (command == ServiceCommands.ConnectionHunt)
                        client.ConnectionHuntAsync(profile_info, connection_infos, algorithm_infos);
                }
            }
            catch (Exception ex)
            {
                ServiceError(ex);
            }
            return null;
        }
        /// <summary>
        /// Acts only on LogApplicationEvent; returns null on every path.
        /// </summary>
        private static object ServiceCommsWrapper(ServiceCommands command, EventLogMsg msg)
        {
            try
            {
                if (ConnectToService())
                {
                    if (command == ServiceCommands.LogApplicationEvent)
                        client.LogApplicationEvent(msg);
                }
            }
            catch (Exception ex)
            {
                ServiceError(ex);
            }
            return null;
        }

        /// <summary>
        /// Acts only on DisconnectOnSessionLock, passing value to setLogoutOnSessionLock; returns
        /// null on every path.
        /// </summary>
        private static object ServiceCommsWrapper(ServiceCommands command, bool value)
        {
            try
            {
                if (ConnectToService())
                {
                    if (command == ServiceCommands.DisconnectOnSessionLock)
                        client.setLogoutOnSessionLock(value);
                }
            }
            catch (Exception ex)
            {
                ServiceError(ex);
            }
            return null;
        }


        /// <summary>
        /// Starts the Windows service if it is not running and waits up to 10 seconds for it to
        /// report Running. A timeout returns false. Any other exception, such as the service not
        /// being installed, is logged and also returns false.
        /// </summary>
        private static bool PrepareService()
        {
            ServiceController controller = new ServiceController("IP-Granite Buddy Road Warrior Service");
            bool retval = true;
            try
            {
                if (controller.Status != ServiceControllerStatus.Running)
                {
                    controller.Start();
                    try
                    {
                        controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        retval = false;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.AppLogError(e.Message + "\n" + e.StackTrace);
                retval = false;
            }
            // Every exception above is caught, so the controller is closed on every path.
            controller.Close();
            return retval;
        }

        /// <summary>
        /// Picks a status message by exact runtime type, so a subclass falls through to the unknown
        /// case. A FaultException, for instance, derives from CommunicationException but gets
        /// srvCommUnknownError.
        /// </summary>
        private static void ServiceError(Exception ex)
        {
            string error;
            if (ex.GetType() == typeof(System.TimeoutException) ||
                ex.GetType() == typeof(System.ServiceProcess.TimeoutException))
                error = Properties.Resources.srvCommOperationTimeout;
            else if (ex.GetType() == typeof(CommunicationException) ||
                     ex.GetType() == typeof(CommunicationObjectAbortedException) ||
                     ex.GetType() == typeof(CommunicationObjectFaultedException))
                error = Properties.Resources.srvCommCommunicationError;
            else if (ex.GetType() == typeof(System.Reflection.TargetInvocationException) ||
                     ex.GetType() == typeof(EndpointNotFoundException))
                error = Properties.Resources.srvCommError;
            else
                error = Properties.Resources.srvCommUnknownError;
            // The client is aborted and dropped so that the next request builds a fresh one in
            // ConnectionToService.
            if (client != null)
                client.Abort();
            client = null;
            // A busy state returns to where it began: BusyConnecting goes back to Disconnected and
            // BusyDisconnecting to Connected. Connected and Disconnected are left as they are
            // before the error status is posted.
            if (ApplicationContext.Instance.ConnectState == ApplicationContext.ConnectStates.BusyConnecting)
                ApplicationContext.Instance.ConnectState = ApplicationContext.ConnectStates.Disconnected;
            else if (ApplicationContext.Instance.ConnectState == ApplicationContext.ConnectStates.BusyDisconnecting)
                ApplicationContext.Instance.ConnectState = ApplicationContext.ConnectStates.Connected;
            ApplicationContext.Instance.ConnectStatus = new ApplicationContext.ConnectStatuses() { Status = error, Icon = BuddyStatusIcon.Icons.Error };
        }

        /// <summary>
        /// Clears the callbacks and closes the client unless it is already Closed. If either step
        /// throws, the client is aborted instead, and it is set to null in every case.
        /// </summary>
        public static void DisconnectFromService()
        {
            if (client != null)
            {
                try
                {
                    client.ClearCallbacks();
                    if (client.State != CommunicationState.Closed)
                        client.Close();
                }
                catch
                {
                    client.Abort();
                }
                finally
                {
                    client = null;
                }
            }
        }
    }
}
