using System;
using System.ServiceModel;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using Newtonsoft.Json;
using BuddyData.Helpers;
using System.Windows;
using BuddyUI.RoadWarriorService;

namespace BuddyUI.RoadWarriorService
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace = "RoadWarriorService", ConfigurationName = "RoadWarriorService.IRoadWarriorService", CallbackContract = typeof(IRoadWarriorServiceCallback), SessionMode = SessionMode.Required)]
    public interface IRoadWarriorService
    {
        [OperationContract(Action = "RoadWarriorService/IRoadWarriorService/RegisterForCallbacks", ReplyAction = "RoadWarriorService/IRoadWarriorService/RegisterForCallbacksResponse")]
        bool RegisterForCallbacks();

        [OperationContract(AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/RegisterForCallbacks", ReplyAction = "RoadWarriorService/IRoadWarriorService/RegisterForCallbacksResponse")]
        IAsyncResult BeginRegisterForCallbacks(AsyncCallback callback, object asyncState);

        bool EndRegisterForCallbacks(IAsyncResult result);

        [OperationContract(Action = "RoadWarriorService/IRoadWarriorService/ClearCallbacks", ReplyAction = "RoadWarriorService/IRoadWarriorService/ClearCallbacksResponse")]
        void ClearCallbacks();

        [OperationContract(AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/ClearCallbacks", ReplyAction = "RoadWarriorService/IRoadWarriorService/ClearCallbacksResponse")]
        IAsyncResult BeginClearCallbacks(AsyncCallback callback, object asyncState);

        void EndClearCallbacks(IAsyncResult result);

        [OperationContract(Action = "RoadWarriorService/IRoadWarriorService/GetConnectingOrConnected", ReplyAction = "RoadWarriorService/IRoadWarriorService/GetConnectingOrConnectedResponse")]
        bool GetConnectingOrConnected();

        [OperationContract(AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/GetConnectingOrConnected", ReplyAction = "RoadWarriorService/IRoadWarriorService/GetConnectingOrConnectedResponse")]
        IAsyncResult BeginGetConnectingOrConnected(AsyncCallback callback, object asyncState);

        bool EndGetConnectingOrConnected(IAsyncResult result);

        [OperationContract(Action = "RoadWarriorService/IRoadWarriorService/GetTokenIDs", ReplyAction = "RoadWarriorService/IRoadWarriorService/GetTokenIDsResponse")]
        TokenIDs GetTokenIDs();

        [OperationContract(AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/GetTokenIDs", ReplyAction = "RoadWarriorService/IRoadWarriorService/GetTokenIDsResponse")]
        IAsyncResult BeginGetTokenIDs(AsyncCallback callback, object asyncState);

        TokenIDs EndGetTokenIDs(IAsyncResult result);

        [OperationContract(Action = "RoadWarriorService/IRoadWarriorService/GetClientIP", ReplyAction = "RoadWarriorService/IRoadWarriorService/GetClientIPResponse")]
        string GetClientIP();

        [OperationContract(AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/GetClientIP", ReplyAction = "RoadWarriorService/IRoadWarriorService/GetClientIPResponse")]
        IAsyncResult BeginGetClientIP(AsyncCallback callback, object asyncState);

        string EndGetClientIP(IAsyncResult result);

        [OperationContract(Action = "RoadWarriorService/IRoadWarriorService/GetManagementIP", ReplyAction = "RoadWarriorService/IRoadWarriorService/GetManagementIPResponse")]
        string GetManagementIP();

        [OperationContract(AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/GetManagementIP", ReplyAction = "RoadWarriorService/IRoadWarriorService/GetManagementIPResponse")]
        IAsyncResult BeginGetManagementIP(AsyncCallback callback, object asyncState);

        string EndGetManagementIP(IAsyncResult result);

        [OperationContract(Action = "RoadWarriorService/IRoadWarriorService/GetCipherIDLog", ReplyAction = "RoadWarriorService/IRoadWarriorService/GetCipherIDLogResponse")]
        string GetCipherIDLog();

        [OperationContract(AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/GetCipherIDLog", ReplyAction = "RoadWarriorService/IRoadWarriorService/GetCipherIDLogResponse")]
        IAsyncResult BeginGetCipherIDLog(AsyncCallback callback, object asyncState);

        string EndGetCipherIDLog(IAsyncResult result);

        [OperationContract(Action = "RoadWarriorService/IRoadWarriorService/GetConnectionIndex", ReplyAction = "RoadWarriorService/IRoadWarriorService/GetConnectionIndexResponse")]
        int GetConnectionIndex();

        [OperationContract(AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/GetConnectionIndex", ReplyAction = "RoadWarriorService/IRoadWarriorService/GetConnectionIndexResponse")]
        IAsyncResult BeginGetConnectionIndex(AsyncCallback callback, object asyncState);

        int EndGetConnectionIndex(IAsyncResult result);

        [OperationContract(Action = "RoadWarriorService/IRoadWarriorService/ConnectionHunt", ReplyAction = "RoadWarriorService/IRoadWarriorService/ConnectionHuntResponse")]
        int ConnectionHunt(TokenInfo profile_info, List<ConnectionInfo> connection_infos, List<AlgorithmInfo> algorithm_infos);

        [OperationContract(AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/ConnectionHunt", ReplyAction = "RoadWarriorService/IRoadWarriorService/ConnectionHuntResponse")]
        IAsyncResult BeginConnectionHunt(TokenInfo profile_info, List<ConnectionInfo> connection_infos, List<AlgorithmInfo> algorithm_infos, AsyncCallback callback, object asyncState);

        int EndConnectionHunt(IAsyncResult result);

        [OperationContract(Action = "RoadWarriorService/IRoadWarriorService/CloseConnection", ReplyAction = "RoadWarriorService/IRoadWarriorService/CloseConnectionResponse")]
        bool CloseConnection();

        [OperationContract(AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/CloseConnection", ReplyAction = "RoadWarriorService/IRoadWarriorService/CloseConnectionResponse")]
        IAsyncResult BeginCloseConnection(AsyncCallback callback, object asyncState);

        bool EndCloseConnection(IAsyncResult result);

        [OperationContract(Action = "RoadWarriorService/IRoadWarriorService/GetConnectionErrors", ReplyAction = "RoadWarriorService/IRoadWarriorService/GetConnectionErrorsResponse")]
        List<ConnectionErrorTypes> GetConnectionErrors();

        [OperationContract(AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/GetConnectionErrors", ReplyAction = "RoadWarriorService/IRoadWarriorService/GetConnectionErrorsResponse")]
        IAsyncResult BeginGetConnectionErrors(AsyncCallback callback, object asyncState);

        List<ConnectionErrorTypes> EndGetConnectionErrors(IAsyncResult result);

        [OperationContract(Action = "RoadWarriorService/IRoadWarriorService/LogApplicationEvent", ReplyAction = "RoadWarriorService/IRoadWarriorService/LogApplicationEventResponse")]
        void LogApplicationEvent(EventLogMsg ev_log);

        [OperationContract(AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/LogApplicationEvent", ReplyAction = "RoadWarriorService/IRoadWarriorService/LogApplicationEventResponse")]
        IAsyncResult BeginLogApplicationEvent(EventLogMsg ev_log, AsyncCallback callback, object asyncState);

        void EndLogApplicationEvent(IAsyncResult result);

        [OperationContract(Action = "RoadWarriorService/IRoadWarriorService/setLogoutOnSessionLock", ReplyAction = "RoadWarriorService/IRoadWarriorService/setLogoutOnSessionLockResponse")]
        void setLogoutOnSessionLock(bool logouts);

        [OperationContract(AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/setLogoutOnSessionLock", ReplyAction = "RoadWarriorService/IRoadWarriorService/setLogoutOnSessionLockResponse")]
        IAsyncResult BeginsetLogoutOnSessionLock(bool logouts, AsyncCallback callback, object asyncState);

        void EndsetLogoutOnSessionLock(IAsyncResult result);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IRoadWarriorServiceCallback
    {
        [OperationContract(IsOneWay = true, Action = "RoadWarriorService/IRoadWarriorService/NewConnection")]
        void NewConnection(int index);

        [OperationContract(IsOneWay = true, AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/NewConnection")]
        IAsyncResult BeginNewConnection(int index, AsyncCallback callback, object asyncState);

        void EndNewConnection(IAsyncResult result);
        [OperationContract(IsOneWay = true, Action = "RoadWarriorService/IRoadWarriorService/NewByteCounts")]
        void NewByteCounts(ulong bytes_in, ulong bytes_out, int interval);

        [OperationContract(IsOneWay = true, AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/NewByteCounts")]
        IAsyncResult BeginNewByteCounts(ulong bytes_in, ulong bytes_out, int interval, AsyncCallback callback, object asyncState);

        void EndNewByteCounts(IAsyncResult result);

        [OperationContract(IsOneWay = true, Action = "RoadWarriorService/IRoadWarriorService/NewStatus")]
        void NewStatus(TokenIDs ids, MessageTypes message_type);

        [OperationContract(IsOneWay = true, AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/NewStatus")]
        IAsyncResult BeginNewStatus(TokenIDs ids, MessageTypes message_type, AsyncCallback callback, object asyncState);

        void EndNewStatus(IAsyncResult result);

        [OperationContract(IsOneWay = true, Action = "RoadWarriorService/IRoadWarriorService/NewConnectionLog")]
        void NewConnectionLog(TokenIDs ids, int connection_index, ConnectionLog msg);

        [OperationContract(IsOneWay = true, AsyncPattern = true, Action = "RoadWarriorService/IRoadWarriorService/NewConnectionLog")]
        IAsyncResult BeginNewConnectionLog(TokenIDs ids, int connection_index, ConnectionLog msg, AsyncCallback callback, object asyncState);

        void EndNewConnectionLog(IAsyncResult result);
    }


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "ConnectionErrorTypes", Namespace = "http://schemas.datacontract.org/2004/07/RoadWarriorServiceWCF")]
    public enum ConnectionErrorTypes : int
    {
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TLS_INVALID_CA = 0,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        TLS_INVALID_CERTIFICATE = 1,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        TLS_CIPHER_MISMATCH = 2,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        TLS_LOCAL_SIGN = 3,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        TLS_UNKNOWN = 4,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        SERVER_POLL = 5,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        HOSTNAME_RESOLVE = 6,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        PROXY_POLL = 7,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        DNS_UNREACHABLE = 8,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        INVALID_PROTOCOL = 9,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        DATA_CHANNEL_CIPHER_INIT = 10,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        PUSHED_CONFIG_CIPHER_NOT_ALLOWED = 11,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        PUSHED_CONFIG_ERROR = 12,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        NO_PUSH_REPLY = 13,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        TAP_ADAPTER_UNAVIALABLE = 14,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        UNKOWN_ERROR = 15,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "EventLogEntryType", Namespace = "http://schemas.datacontract.org/2004/07/System.Diagnostics")]
    public enum EventLogEntryType : int
    {
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 1,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Warning = 2,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Information = 4,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        SuccessAudit = 8,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        FailureAudit = 16,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "MessageTypes", Namespace = "http://schemas.datacontract.org/2004/07/RoadWarriorServiceWCF")]
    public enum MessageTypes : int
    {
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UNKNOWN = 0,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        BYTECOUNT = 1,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PK_SIGN = 2,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        REMOTE = 3,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_CONNECTING = 4,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_TCP_CONNECT = 5,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_WAIT = 6,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_AUTH = 7,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_AUTH_FAILED = 8,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_GET_CONFIG = 9,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_ASSIGN_IP = 10,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_ADD_ROUTES = 11,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_CONNECTED = 12,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_DISCONNECTED = 13,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_RECONNECTING = 14,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_EXITING = 15,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_EXITING_TIMEOUT = 16,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_RESOLVE = 17,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_MULTIPLE_USER_SESSIONS = 18,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_SERVICE_STOP = 19,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        S_SESSION_LOCKED = 20,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        L_EMPTY = 21,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        L_INFO = 22,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        L_WARNING = 23,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        L_NONFATAL_ERROR = 24,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        L_FATAL_ERROR = 25,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        L_DEBUG = 26,
    }
}
