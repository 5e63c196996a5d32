/*
 * Plain WCF data contracts whose properties only store and return their private fields, with no
 * validation or defaults, so nulls and empty strings pass through to whoever reads them. TokenInfo
 * carries a TokenIDs object plus the certificate and key text that Configuration writes to disk,
 * passes on the command line or uses in SignData. Each ConnectionInfo in a list becomes one
 * connection block in the generated config file. AlgorithmInfo values are joined through their
 * ToString into the cipher list, and ConnectionLog and EventLogMsg are log records exchanged over
 * the contract.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace RoadWarriorServiceWCF
{
  /// <summary>
  /// GenerateOvpnConfig uses ProfileID as the base name of the generated config file, so ProfileID
  /// "p1" yields "p1.ovpn" in the shared data folder, and a null ProfileID yields just ".ovpn".
  /// </summary>
  [DataContract]
  public class TokenIDs
  {
    #region Private Fields

    private string profile_id;
    private string certificate_id;
    private string system_id;

    #endregion

    #region Public Methods
    [DataMember]
    public String ProfileID
    {
      get
      {
        return profile_id;
      }
      set
      {
        profile_id = value;
      }
    }
    [DataMember]
    public String CertificateID
    {
      get
      {
        return certificate_id;
      }
      set
      {
        certificate_id = value;
      }
    }
    [DataMember]
    public String SystemID
    {
      get
      {
        return system_id;
      }
      set
      {
        system_id = value;
      }
    }
    #endregion
  }

  /// <summary>
  /// WritePublicCerts writes CaPEM and CertPEM to ca.crt and cert.crt, and GenerateOvpnInlineConfig
  /// points at those files, so the certificates must be written before the tunnel reads them.
  /// </summary>
  [DataContract]
  public class TokenInfo
  {
    #region Private Fields

    private TokenIDs ids;
    private string ca_pem;
    private string cert_pem;
    private string key_pem;
    private string key_xml;
    private string algorithms_path;

    #endregion

    #region Public Methods
    [DataMember]
    public TokenIDs IDs
    {
      get
      {
        return ids;
      }
      set
      {
        ids = value;
      }
    }
    [DataMember]
    public String CaPEM
    {
      get
      {
        return ca_pem;
      }
      set
      {
        ca_pem = value;
      }
    }
    [DataMember]
    public String CertPEM
    {
      get
      {
        return cert_pem;
      }
      set
      {
        cert_pem = value;
      }
    }
    /// <summary>
    /// The key is passed inline on the command line with literal "\r\n" sequences turned into "\n",
    /// and SignData parses it as a key pair; text that does not parse as a key pair makes SignData
    /// return null.
    /// </summary>
    [DataMember]
    public String KeyPEM
    {
      get
      {
        return key_pem;
      }
      set
      {
        key_pem = value;
      }
    }
    [DataMember]
    public String KeyXML
    {
      get
      {
        return key_xml;
      }
      set
      {
        key_xml = value;
      }
    }
    [DataMember]
    public String AlgorithmsPath
    {
      get
      {
        return algorithms_path;
      }
      set
      {
        algorithms_path = value;
      }
    }
    #endregion
  }

  /// <summary>
  /// If the connection list is empty, GenerateOvpnConfigFile throws when it reads connections[0],
  /// because it takes the global timing values from the first entry before writing any blocks.
  /// </summary>
  [DataContract]
  public class ConnectionInfo
  {
    #region Private Fields

    private string gateway_address;
    private bool protocol_is_tcp;
    /// <summary>
    /// Ports and addresses are strings copied unchanged into the "remote" and proxy lines, so they
    /// are not checked for format here.
    /// </summary>
    private string port;
    private bool proxy_is_enabled;
    private bool proxy_is_http;
    private string proxy_address;
    private string proxy_port;

    /// <summary>
    /// These unsigned values are written as plain decimal numbers into the server-poll-timeout,
    /// connect-retry and connect-retry-max lines.
    /// </summary>
    private uint server_poll_timeout;
    private uint wait_between_retry;
    private uint connection_retry_max;

    #endregion

    #region Public Methods
    [DataMember]
    public uint ServerPollTimeout
    {
      get
      {
        return server_poll_timeout;
      }
      set
      {
        server_poll_timeout = value;
      }
    }
    [DataMember]
    public uint MaxConnectionRetry
    {
      get
      {
        return connection_retry_max;
      }
      set
      {
        connection_retry_max = value;
      }
    }
    [DataMember]
    public uint RetryWaitTimeout
    {
      get
      {
        return wait_between_retry;
      }
      set
      {
        wait_between_retry = value;
      }
    }
    [DataMember]
    public String GatewayAddress
    {
      get
      {
        return gateway_address;
      }
      set
      {
        gateway_address = value;
      }
    }
    [DataMember]
    public bool ProtocolIsTcp
    {
      get
      {
        return protocol_is_tcp;
      }
      set
      {
        protocol_is_tcp = value;
      }
    }
    [DataMember]
    public String Port
    {
      get
      {
        return port;
      }
      set
      {
        port = value;
      }
    }
    [DataMember]
    public bool ProxyIsEnabled
    {
      get
      {
        return proxy_is_enabled;
      }
      set
      {
        proxy_is_enabled = value;
      }
    }
    /// <summary>
    /// ProxyIsHttp is read only when ProxyIsEnabled is true. True writes an http-proxy line only
    /// for TCP connections, so an HTTP proxy on UDP writes no proxy line. False writes a
    /// socks-proxy line for either protocol.
    /// </summary>
    [DataMember]
    public bool ProxyIsHttp
    {
      get
      {
        return proxy_is_http;
      }
      set
      {
        proxy_is_http = value;
      }
    }
    [DataMember]
    public String ProxyAddress
    {
      get
      {
        return proxy_address;
      }
      set
      {
        proxy_address = value;
      }
    }
    [DataMember]
    public String ProxyPort
    {
      get
      {
        return proxy_port;
      }
      set
      {
        proxy_port = value;
      }
    }
    #endregion
  }

  [DataContract]
  public class AlgorithmInfo
  {
    #region Private Fields

    private string name;
    private int keyLength;
    private bool cipher_mode_is_gcm;
    private bool is_built_in;

    #endregion

    #region Public Methods
    [DataMember]
    public String Name
    {
      get
      {
        return name;
      }
      set
      {
        name = value;
      }
    }
    [DataMember]
    public int KeyLength
    {
      get
      {
        return keyLength;
      }
      set
      {
        keyLength = value;
      }
    }
    [DataMember]
    public bool CipherModeIsGCM
    {
      get
      {
        return cipher_mode_is_gcm;
      }
      set
      {
        cipher_mode_is_gcm = value;
      }
    }
    [DataMember]
    public bool IsBuiltIn
    {
      get
      {
        return is_built_in;
      }
      set
      {
        is_built_in = value;
      }
    }
    /// <summary>
    /// For example, Name "AES", KeyLength 256 and CipherModeIsGCM true give "AES-256-GCM".
    /// IsBuiltIn has no effect on the result. These strings are joined with ':' into the
    /// data-ciphers line, and that line is cut back to the last whole name once the joined list
    /// reaches 255 characters.
    /// </summary>
    public override string ToString()
    {
      return name + "-" + keyLength + "-" + (cipher_mode_is_gcm ? "GCM" : "CBC");
    }
    #endregion
  }

  #region Logging

  /// <summary>
  /// Telemetry connection log entry
  /// </summary>
  [DataContract]
  public class ConnectionLog
  {
    private DateTime log_time;
    private string log_msg;
    private uint msg_sequence;

    [DataMember]
    public System.UInt32 LogMsgSequence
    {
      get { return msg_sequence; }
      set { msg_sequence = value; }
    }

    [DataMember]
    public DateTime LogTime { get { return log_time; } set { log_time = value; } }

    [DataMember]
    public string LogMsg { get { return log_msg; } set { log_msg = value; } }
  }

  /// <summary>
  /// Event log data structure.
  /// </summary>
  [DataContract]
  public class EventLogMsg
  {
    /// <summary>
    /// EventLogEntryType comes from System.Diagnostics and is serialized as an enum value.
    /// </summary>
    private EventLogEntryType log_type;
    private String class_id;
    private String function_id;
    private String event_description;

    [DataMember]
    public String ClassID
    {
      get { return class_id; }
      set { class_id = value; }
    }

    [DataMember]
    public EventLogEntryType LogType
    {
      get { return log_type; }
      set { log_type = value; }
    }

    [DataMember]
    public String FunctionID
    {
      get { return function_id; }
      set { function_id = value; }
    }

    [DataMember]
    public String EventDescription
    {
      get { return event_description; }
      set { event_description = value; }
    }
  }
  #endregion
}
