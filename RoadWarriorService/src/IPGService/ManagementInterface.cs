using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RoadWarriorServiceWCF;

namespace IPGService
{
  /// <summary>
  /// A notification of the tunnel's management interface.
  /// </summary>
  public class ManagementInterfaceEventArgs : EventArgs
  {
    public ManagementInterfaceEventArgs(MessageTypes type, string[] details)
    {
      Type = type;
      Details = details;
    }

    public MessageTypes Type { get; }

    /// <summary>
    /// The notification's fields: a log line keeps its text whole in index 2, a state keeps its time in index 0.
    /// </summary>
    public string[] Details { get; }
  }

  /// <summary>
  /// A log line of the tunnel, as it is forwarded to the client.
  /// </summary>
  public class ManagementInterfaceLogEventArgs : EventArgs
  {
    public ManagementInterfaceLogEventArgs(ConnectionLog message)
    {
      Message = message;
    }

    public ConnectionLog Message { get; }
  }

  /// <summary>
  /// The server end of OpenVPN's management interface: the tunnel, started with --management-client,
  /// connects to it, and the service drives the tunnel through it.
  /// </summary>
  public class ManagementInterface
  {
    #region Private Fields
    private const int ConnectTimeout = 15000;
    /// <summary>
    /// Lines replayed by "log on all" arrive without the "&gt;LOG:" prefix, in the form
    /// time,flags,text. This pattern tells them apart from command replies. Example:
    /// "12,I,Initialization" matches, but "SUCCESS: hold release" does not.
    /// </summary>
    private static readonly Regex HistoryLine = new Regex(@"^\d+,[A-Z]*,");

    private readonly TcpListener Listener;
    private readonly object ClientLock = new object();
    private TcpClient Client = null;
    private StreamWriter Writer = null;
    private bool Started = false;
    private bool Disconnecting = false;
    private int LogSequence = 0;
    /// <summary>
    /// The tail of the chain that keeps notifications in order. It starts as a completed task, so
    /// the first notification runs at once.
    /// </summary>
    private Task Raised = Task.FromResult(0);   // the last notification raised
    #endregion

    #region Events
    public event EventHandler<ManagementInterfaceEventArgs> MessageEvent;
    public event EventHandler<ManagementInterfaceLogEventArgs> LogEvent;
    public event EventHandler<ManagementInterfaceEventArgs> ErrorEvent;
    #endregion

    /// <summary>
    /// Starts listening at once, so that a tunnel started before waitForConnectedClient is not refused.
    /// </summary>
    public ManagementInterface(string host, int port)
    {
      Listener = new TcpListener(IPAddress.Parse(host), port);
      Listener.Start();
    }

    #region Methods
    /// <summary>
    /// Waits for the tunnel to connect and starts reading its notifications.
    /// </summary>
    /// <returns>false when no tunnel connected in time.</returns>
    public bool waitForConnectedClient()
    {
      // Drops any earlier tunnel first. Notifications still coming from its reader then fail
      // isCurrent and are discarded.
      disconnectComplete();

      try
      {
        DateTime deadline = DateTime.Now.AddMilliseconds(ConnectTimeout);
        // Pending is polled every 50 ms instead of blocking in Accept, so the wait ends after
        // ConnectTimeout even when nothing connects.
        while (!Listener.Pending())
        {
          if (DateTime.Now > deadline)
            return false;
          Thread.Sleep(50);
        }

        TcpClient client = Listener.AcceptTcpClient();
        client.LingerState = new LingerOption(true, 0);   // closed at once, so that a restarted service can listen again
        lock (ClientLock)
        {
          Client = client;
          // AutoFlush sends each command as soon as it is written. The protocol ends every line
          // with CRLF.
          Writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        }
        // Each reader is handed its own client, so after a reconnect it can recognise its
        // notifications as stale.
        new Thread(() => readNotifications(client)) { IsBackground = true }.Start();
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Turns on the notifications the service handles and releases the tunnel from its hold.
    /// </summary>
    public bool sendStart()
    {
      Started = true;
      Disconnecting = false;
      // Order matters. The notifications are switched on first and "hold release" goes last, so
      // everything the tunnel reports from its start is seen. bytecount asks for a report every
      // ByteCountInterval seconds.
      return sendCommand("version 2", "log on all", "state on",
                         "bytecount " + RoadWarriorService.ByteCountInterval, "hold release");
    }

    /// <summary>
    /// Asks the tunnel to exit.
    /// </summary>
    /// <returns>true when the request reached a connected tunnel, which then reports that it is exiting.</returns>
    public bool disconnectRequest()
    {
      // Set before the signal. The exit notifications that follow then run beside a handler that
      // is waiting for them, and the dropped connection is not reported as an error.
      Disconnecting = true;
      return sendCommand("signal SIGTERM");
    }

    /// <summary>
    /// Drops the tunnel's connection; nothing more is reported from it.
    /// </summary>
    public void disconnectComplete()
    {
      lock (ClientLock)
      {
        Started = false;
        Disconnecting = false;
        Client?.Close();
        Client = null;
        Writer = null;
      }
    }

    /// <summary>
    /// Answers a PK_SIGN request with the base64 signature, which may span lines.
    /// </summary>
    public bool sendPK_SIG(string signature)
    {
      // Empty lines are dropped. Each remaining line is sent on its own, and "END" closes the
      // multi-line pk-sig command.
      string[] lines = signature.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
      return sendCommand(new[] { "pk-sig" }.Concat(lines).Concat(new[] { "END" }).ToArray());
    }

    public bool sendRemoteAccept()
    {
      return sendCommand("remote ACCEPT");
    }

    public bool sendRestart()
    {
      return sendCommand("signal SIGHUP");
    }
    #endregion

    #region Private Methods
    private bool sendCommand(params string[] lines)
    {
      lock (ClientLock)
      {
        // Writer is null before a tunnel connects, after disconnectComplete, and once the reader
        // has seen the stream end. In those cases commands return false instead of throwing.
        if (Writer == null)
          return false;

        try
        {
          foreach (string line in lines)
            Writer.WriteLine(line);
          return true;
        }
        catch
        {
          return false;
        }
      }
    }

    private bool isCurrent(TcpClient client)
    {
      lock (ClientLock)
      {
        return Client == client;
      }
    }

    // Notifications are raised off the reading thread in the order the tunnel sent them. Once a close is asked for,
    // a handler may be waiting for the tunnel's exit, so what follows is raised beside it.
    private void dispatch(TcpClient client, Action raise)
    {
      Action<Task> run = _ =>
      {
        if (isCurrent(client))
          raise();
      };
      lock (ClientLock)
      {
        // Normally each notification waits for the one before it. While disconnecting,
        // closeConnection may be blocked for up to 5 s waiting for the S_EXITING that this reader
        // delivers. If that notification were chained behind the blocked handler, it would only
        // run after the timeout, so it gets its own task instead.
        Raised = Disconnecting ? Task.Run(() => run(null)) : Raised.ContinueWith(run, TaskScheduler.Default);
      }
    }

    private void readNotifications(TcpClient client)
    {
      try
      {
        StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
        string line;
        // ReadLine returns null when the tunnel closes the connection. An I/O error ends the loop
        // through the catch.
        while ((line = reader.ReadLine()) != null)
        {
          parseNotification(client, line);
        }
      }
      catch { }

      // The tunnel went away without being asked to
      bool unexpected;
      lock (ClientLock)
      {
        // Only the current connection, when no close was asked for, counts as unexpected. A stale
        // reader stays silent.
        unexpected = Client == client && !Disconnecting;
        if (Client == client)
          Writer = null;
      }
      if (unexpected)
        dispatch(client, () => ErrorEvent?.Invoke(this, new ManagementInterfaceEventArgs(MessageTypes.UNKNOWN, new string[0])));
    }

    private void parseNotification(TcpClient client, string line)
    {
      string source = "LOG";
      string payload = line;

      if (line.StartsWith(">"))
      {
        int colon = line.IndexOf(':');
        // A ">" line without a colon has no source and is skipped.
        if (colon < 0)
          return;
        source = line.Substring(1, colon - 1);
        payload = line.Substring(colon + 1);
      }
      else if (!HistoryLine.IsMatch(line))
      {
        return;   // Command replies: SUCCESS, ERROR and END
      }

      // Splits on every comma. Only LOG needs its text kept whole, and parseLog splits the payload
      // again itself.
      string[] details = payload.Split(',');
      switch (source)
      {
        case "LOG":
          parseLog(client, payload);
          break;
        case "STATE":
          MessageTypes state;
          // State names map to MessageTypes through an "S_" prefix, so "CONNECTED" becomes
          // S_CONNECTED. Unknown states are dropped.
          if (details.Length > 1 && Enum.TryParse("S_" + details[1], out state))
            raiseMessage(client, state, details);
          break;
        case "BYTECOUNT":
          raiseMessage(client, MessageTypes.BYTECOUNT, details);
          break;
        case "PK_SIGN":
          raiseMessage(client, MessageTypes.PK_SIGN, details);
          break;
        case "REMOTE":
          raiseMessage(client, MessageTypes.REMOTE, details);
          break;
        case "PASSWORD":
          if (payload.StartsWith("Verification Failed"))
            raiseMessage(client, MessageTypes.S_AUTH_FAILED, new[] { payload });
          break;
        case "HOLD":
          // The tunnel holds again after each restart: release it so that the hunt goes on
          int wait;
          // The wait is the number after the last ':'. Example: "Waiting for hold release:10"
          // waits 10 s. With no colon the whole payload is parsed, the parse fails, wait stays 0,
          // and the release goes out at once.
          int.TryParse(payload.Substring(payload.LastIndexOf(':') + 1), out wait);
          Task.Delay(wait * 1000).ContinueWith(_ =>
          {
            // Nothing is sent if, during the delay, the connection was replaced, the hunt stopped,
            // or a close was requested.
            if (isCurrent(client) && Started && !Disconnecting)
              sendCommand("hold release");
          });
          break;
      }
    }

    // A log line is time,flags,text, and the text may hold commas
    private void parseLog(TcpClient client, string payload)
    {
      // At most three parts, so commas inside the text stay with it: "12,W,a,b" gives "12", "W"
      // and "a,b". Shorter lines are padded so that index 2 always exists.
      string[] details = payload.Split(new[] { ',' }, 3);
      if (details.Length < 3)
        details = details.Concat(Enumerable.Repeat(string.Empty, 3 - details.Length)).ToArray();

      string flags = details[1];
      // The most severe flag wins, so "FN" counts as fatal.
      MessageTypes type = flags.Contains("F") ? MessageTypes.L_FATAL_ERROR :
                          flags.Contains("N") ? MessageTypes.L_NONFATAL_ERROR :
                          flags.Contains("W") ? MessageTypes.L_WARNING :
                          flags.Contains("I") ? MessageTypes.L_INFO :
                          flags.Contains("D") ? MessageTypes.L_DEBUG : MessageTypes.L_EMPTY;

      long seconds;
      ConnectionLog log = new ConnectionLog
      {
        LogMsgSequence = (uint)Interlocked.Increment(ref LogSequence),
        LogTime = long.TryParse(details[0], out seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime : DateTime.Now,
        LogMsg = details[2]
      };

      // The log is raised before its message, so clients receive the line before any status it
      // triggers.
      dispatch(client, () => LogEvent?.Invoke(this, new ManagementInterfaceLogEventArgs(log)));
      raiseMessage(client, type, details);
    }

    private void raiseMessage(TcpClient client, MessageTypes type, string[] details)
    {
      dispatch(client, () => MessageEvent?.Invoke(this, new ManagementInterfaceEventArgs(type, details)));
    }
    #endregion
  }
}
