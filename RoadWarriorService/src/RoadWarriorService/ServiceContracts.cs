using System.Collections.Generic;
using System.ServiceModel;

namespace RoadWarriorServiceWCF
{
  /// <summary>
  /// The Road Warrior service contract that the IP-Granite Buddy client calls.
  /// </summary>
  /// <remarks>
  /// Parameter names are part of the message: they are the client's (profile_info, ev_log, logouts).
  /// </remarks>
  [ServiceContract(Namespace = "RoadWarriorService", CallbackContract = typeof(IRoadWarriorServiceNotification), SessionMode = SessionMode.Required)]
  public interface IRoadWarriorService
  {
    #region Methods
    /// <summary>
    /// The binding must support sessions and, for the callback contract, be duplex; each client's
    /// callbacks go back over its own session channel.
    /// </summary>
    [OperationContract]
    bool RegisterForCallbacks();

    [OperationContract]
    void ClearCallbacks();

    [OperationContract]
    bool GetConnectingOrConnected();

    [OperationContract]
    TokenIDs GetTokenIDs();

    [OperationContract]
    string GetClientIP();

    [OperationContract]
    string GetManagementIP();

    [OperationContract]
    string GetCipherIDLog();

    [OperationContract]
    int GetConnectionIndex();

    [OperationContract]
    int ConnectionHunt(TokenInfo profile_info, List<ConnectionInfo> connection_infos, List<AlgorithmInfo> algorithm_infos);

    [OperationContract]
    bool CloseConnection();

    [OperationContract]
    List<ConnectionErrorTypes> GetConnectionErrors();

    [OperationContract]
    void LogApplicationEvent(EventLogMsg ev_log);

    /// <summary>
    /// The lower-case method name is the operation name in the message's Action, so renaming it
    /// breaks clients as surely as renaming a parameter.
    /// </summary>
    [OperationContract]
    void setLogoutOnSessionLock(bool logouts);
    #endregion
  }

  /// <summary>
  /// The notifications that the service sends back to each registered client.
  /// </summary>
  public interface IRoadWarriorServiceNotification
  {
    #region Methods
    /// <summary>
    /// One-way, so the service never waits for a reply from a client that is slow or gone.
    /// </summary>
    [OperationContract(IsOneWay = true)]
    void NewConnection(int index);

    [OperationContract(IsOneWay = true)]
    void NewByteCounts(ulong bytes_in, ulong bytes_out, int interval);

    [OperationContract(IsOneWay = true)]
    void NewStatus(TokenIDs ids, MessageTypes message_type);

    [OperationContract(IsOneWay = true)]
    void NewConnectionLog(TokenIDs ids, int connection_index, ConnectionLog msg);
    #endregion
  }

  #region Enums
  /// <summary>
  /// Management interface notifications and the connection statuses sent to the client.
  /// </summary>
  public enum MessageTypes
  {
    /// <summary>
    /// The data contract serializer sends enum members by name, so each name here, as spelled, is
    /// part of the contract with the client; the numbers are not.
    /// </summary>
    UNKNOWN = 0,
    BYTECOUNT = 1,
    PK_SIGN = 2,
    REMOTE = 3,
    S_CONNECTING = 4,
    S_TCP_CONNECT = 5,
    S_WAIT = 6,
    S_AUTH = 7,
    S_AUTH_FAILED = 8,
    S_GET_CONFIG = 9,
    S_ASSIGN_IP = 10,
    S_ADD_ROUTES = 11,
    S_CONNECTED = 12,
    S_DISCONNECTED = 13,
    S_RECONNECTING = 14,
    S_EXITING = 15,
    S_EXITING_TIMEOUT = 16,
    S_RESOLVE = 17,
    S_MULTIPLE_USER_SESSIONS = 18,
    S_SERVICE_STOP = 19,
    S_SESSION_LOCKED = 20,
    L_EMPTY = 21,
    L_INFO = 22,
    L_WARNING = 23,
    L_NONFATAL_ERROR = 24,
    L_FATAL_ERROR = 25,
    L_DEBUG = 26,
  }

  /// <summary>
  /// The connection errors flagged from the tunnel's log and states.
  /// </summary>
  public enum ConnectionErrorTypes
  {
    /// <summary>
    /// These go to the client by member name too, so the names must stay exactly as spelled.
    /// </summary>
    TLS_INVALID_CA = 0,
    TLS_INVALID_CERTIFICATE = 1,
    TLS_CIPHER_MISMATCH = 2,
    TLS_LOCAL_SIGN = 3,
    TLS_UNKNOWN = 4,
    SERVER_POLL = 5,
    HOSTNAME_RESOLVE = 6,
    PROXY_POLL = 7,
    DNS_UNREACHABLE = 8,
    INVALID_PROTOCOL = 9,
    DATA_CHANNEL_CIPHER_INIT = 10,
    PUSHED_CONFIG_CIPHER_NOT_ALLOWED = 11,
    PUSHED_CONFIG_ERROR = 12,
    NO_PUSH_REPLY = 13,
    TAP_ADAPTER_UNAVIALABLE = 14,
    UNKOWN_ERROR = 15,
  }
  #endregion
}
