// Stand-in for RoadWarriorTunnel.exe, the OpenVPN-derived tunnel (a TAP device driver plus the VPN
// gateway's peer), which is not available here. It takes the service's arguments, connects back to the
// service's management interface and speaks OpenVPN's management protocol: it offers each <connection>
// of the .ovpn with >REMOTE, reaches the accepted gateway for real (a TCP connect, or for UDP a datagram
// that the gateway answers), has the service sign with >PK_SIGN and verifies the signature against the
// certificate, then reports CONNECTED and the bytes it moved. No tunnel device is made. The address the
// gateway would push and the management address behind it are its settings:
//   ROADWARRIOR_TUNNEL_ASSIGNED_IP (default 10.8.0.6), ROADWARRIOR_TUNNEL_MANAGEMENT_IP (default none).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace RoadWarriorTunnel
{
  class Program
  {
    #region Settings
    private static readonly string AssignedIP = Environment.GetEnvironmentVariable("ROADWARRIOR_TUNNEL_ASSIGNED_IP") ?? "10.8.0.6";
    private static readonly string ManagementIP = Environment.GetEnvironmentVariable("ROADWARRIOR_TUNNEL_MANAGEMENT_IP");
    #endregion

    #region Private Fields
    private class Entry
    {
      public string Proto = "udp";
      public string Host;
      public string Port;
      public int PollTimeout;
    }

    // A SHA-256 DigestInfo, as mbedTLS asks an external key to sign it
    private static readonly byte[] DigestInfoPrefix = { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
    // OpenVPN's keepalive ping
    private static readonly byte[] Ping = { 0x2a, 0x18, 0x7b, 0xf3, 0x64, 0x1e, 0xb4, 0xcb, 0x07, 0xed, 0x2d, 0x0a, 0x98, 0x1f, 0xc7, 0x48 };

    private static readonly object WriteLock = new object();
    private static StreamWriter Management;
    private static readonly List<string> LogCache = new List<string>();
    private static bool LogOn = false;
    private static bool StateOn = false;
    private static bool InHold = false;
    private static int BytecountInterval = 0;
    private static StringBuilder Signature = null;

    private static readonly AutoResetEvent HoldRelease = new AutoResetEvent(false);
    private static readonly AutoResetEvent Restart = new AutoResetEvent(false);
    private static readonly BlockingCollection<string> Remotes = new BlockingCollection<string>();
    private static readonly BlockingCollection<string> Signatures = new BlockingCollection<string>();
    #endregion

    static int Main(string[] args)
    {
      string host = "127.0.0.1", eventName = null, config = null, cert = null;
      int port = 0;
      for (int i = 0; i < args.Length; ++i)
      {
        switch (args[i])
        {
          case "--management": host = args[++i]; port = int.Parse(args[++i]); break;
          case "--service": eventName = args[++i]; break;
          case "--config": config = args[++i]; break;
          case "--cert": cert = args[++i]; break;
          case "--ca":
          case "--key-inline":
          // This option's count is read past and dropped, so the log cache holds a fixed 20 lines,
          // where OpenVPN keeps as many lines as --management-log-cache gives.
          case "--management-log-cache":
          case "--roadwarrior-algorithm-path": ++i; break;
        }
      }

      // The service deletes the files when the connection ends: read them now
      int retryMax;
      string cipher;
      List<Entry> entries = readConfig(config, out retryMax, out cipher);
      X509Certificate certificate = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(cert));

      if (eventName != null)
        watchExitEvent(eventName);

      TcpClient management = new TcpClient();
      if (!management.ConnectAsync(host, port).Wait(5000))
        return 1;
      Management = new StreamWriter(management.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
      new Thread(() => readCommands(management)) { IsBackground = true }.Start();

      send(">INFO:OpenVPN Management Interface Version 3 -- type 'help' for more info");
      hold();

      bool restarted = false;
      for (int cycle = 0; cycle < Math.Max(retryMax, 1); ++cycle)
      {
        foreach (Entry entry in entries)
        {
          if (restarted)
            hold();

          send(">REMOTE:" + entry.Host + "," + entry.Port + "," + entry.Proto);
          if (Remotes.Take() != "ACCEPT")
          {
            restarted = false;
            continue;
          }

          string reason = connect(entry, certificate, cipher);
          log('I', "SIGUSR1[soft," + reason + "] received, process restarting");
          state("RECONNECTING", reason);
          restarted = true;
        }
      }

      string fatal = "All connections have been connect-retry-max (" + retryMax + ") times unsuccessful, exiting";
      log('F', fatal);
      send(">FATAL:" + fatal);
      return 1;
    }

    #region Connection
    // Connects to one gateway, and stays connected until a restart; returns the restart's reason
    private static string connect(Entry entry, X509Certificate certificate, string cipher)
    {
      IPAddress address;
      if (!IPAddress.TryParse(entry.Host, out address))
      {
        state("RESOLVE");
        try
        {
          address = Dns.GetHostAddresses(entry.Host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
        catch (Exception e)
        {
          log('N', "RESOLVE: Cannot resolve host address: " + entry.Host + ":" + entry.Port + " (" + e.Message + ")");
          return "init_instance";
        }
      }
      IPEndPoint remote = new IPEndPoint(address, int.Parse(entry.Port));

      Link link;
      try
      {
        link = entry.Proto == "tcp-client" ? Link.ConnectTcp(remote, entry.PollTimeout) : Link.ConnectUdp(remote, entry.PollTimeout);
      }
      catch (SocketException e)
      {
        log('N', "TCP: connect to [AF_INET]" + remote + " failed: " + e.Message);
        return "connection-failed";
      }
      if (link == null)
      {
        log('I', "Server poll timeout, trying next remote entry...");
        return "server_poll";
      }

      using (link)
      {
        state("AUTH");
        byte[] digest = randomBytes(32);   // an RSA key signs it as a DigestInfo, an EC key signs the digest itself
        byte[] data = certificate.GetPublicKey() is RsaKeyParameters ? DigestInfoPrefix.Concat(digest).ToArray() : digest;
        send(">PK_SIGN:" + Convert.ToBase64String(data));
        string signature;
        if (!Signatures.TryTake(out signature, 60000))
        {
          log('N', "TLS Error: TLS key negotiation failed to occur within 60 seconds (check your network connectivity)");
          return "tls-error";
        }
        int keyBits = verify(certificate.GetPublicKey(), data, signature);
        if (keyBits == 0)
        {
          log('N', "TLS Error: TLS handshake failed");
          return "tls-error";
        }

        string keyType = certificate.GetPublicKey() is RsaKeyParameters ? "RSA" : "ECDSA";
        log(' ', "Control Channel: TLSv1.2, cipher TLS-ECDHE-" + keyType + "-WITH-" + cipher + "-SHA384, " + keyBits + " bit key");
        state("GET_CONFIG");
        state("ASSIGN_IP", "", AssignedIP);
        state("ADD_ROUTES");
        log('I', "Initialization Sequence Completed");
        state("CONNECTED", "SUCCESS", AssignedIP, address.ToString(), entry.Port,
              link.Local.Address.ToString(), link.Local.Port.ToString(), ManagementIP);

        while (!Restart.WaitOne(BytecountInterval > 0 ? BytecountInterval * 1000 : Timeout.Infinite))
        {
          link.Exchange(Ping);
          send(">BYTECOUNT:" + link.BytesIn + "," + link.BytesOut);
        }
        return "SIGHUP";
      }
    }

    // Checks the signature as the gateway would; returns the key's size in bits, or 0 when it is refused
    private static int verify(AsymmetricKeyParameter key, byte[] data, string signature)
    {
      try
      {
        byte[] signed = Convert.FromBase64String(signature);
        RsaKeyParameters rsa = key as RsaKeyParameters;
        if (rsa != null)
        {
          Pkcs1Encoding decoder = new Pkcs1Encoding(new RsaEngine());
          decoder.Init(false, rsa);
          bool valid = signed.Length == (rsa.Modulus.BitLength + 7) / 8 &&
                       decoder.ProcessBlock(signed, 0, signed.Length).SequenceEqual(data);
          return valid ? rsa.Modulus.BitLength : 0;
        }

        ISigner ecdsa = SignerUtilities.GetSigner("NONEwithECDSA");
        ecdsa.Init(false, key);
        ecdsa.BlockUpdate(data, 0, data.Length);
        return ecdsa.VerifySignature(signed) ? ((ECPublicKeyParameters)key).Parameters.Curve.FieldSize : 0;
      }
      catch
      {
        return 0;
      }
    }

    internal static byte[] randomBytes(int count)
    {
      byte[] bytes = new byte[count];
      using (RandomNumberGenerator random = RandomNumberGenerator.Create())
        random.GetBytes(bytes);
      return bytes;
    }

    private static List<Entry> readConfig(string path, out int retryMax, out string cipher)
    {
      List<Entry> entries = new List<Entry>();
      Entry entry = null;
      int pollTimeout = 120;
      retryMax = 1;
      cipher = "AES-256-GCM";

      foreach (string line in File.ReadAllLines(path))
      {
        string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
          continue;

        switch (words[0])
        {
          case "<connection>": entry = new Entry { PollTimeout = pollTimeout }; break;
          case "</connection>": entries.Add(entry); entry = null; break;
          case "proto": entry.Proto = words[1]; break;
          case "remote": entry.Host = words[1]; entry.Port = words.Length > 2 ? words[2] : "1194"; break;
          case "connect-retry-max": if (entry == null) retryMax = int.Parse(words[1]); break;
          case "data-ciphers": if (words.Length > 1) cipher = words[1].Split(':')[0]; break;
          case "server-poll-timeout":
            if (entry == null)
              pollTimeout = int.Parse(words[1]);
            else
              entry.PollTimeout = int.Parse(words[1]);
            break;
        }
      }
      return entries;
    }
    #endregion

    #region Management Interface
    private static void send(string line)
    {
      lock (WriteLock)
      {
        try
        {
          Management.WriteLine(line);
        }
        catch
        {
          Environment.Exit(1);
        }
      }
    }

    private static long now()
    {
      return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    private static void log(char flags, string text)
    {
      string line = now() + "," + flags.ToString().Trim() + "," + text;
      lock (LogCache)
      {
        LogCache.Add(line);
        if (LogCache.Count > 20)
          LogCache.RemoveAt(0);
      }
      if (LogOn)
        send(">LOG:" + line);
    }

    // A state line always has its eight fields; a ninth when the gateway gave a management address
    private static void state(string name, string reason = "", string ip = "", string remote = "", string remotePort = "",
                              string local = "", string localPort = "", string management = null)
    {
      if (StateOn)
        send(">STATE:" + now() + "," + name + "," + reason + "," + ip + "," + remote + "," + remotePort + "," + local + "," +
             localPort + (management == null ? "" : "," + management));
    }

    private static void hold()
    {
      InHold = true;
      send(">HOLD:Waiting for hold release:0");
      HoldRelease.WaitOne();
      InHold = false;
    }

    private static void readCommands(TcpClient management)
    {
      try
      {
        StreamReader reader = new StreamReader(management.GetStream(), Encoding.ASCII);
        string line;
        while ((line = reader.ReadLine()) != null)
          command(line.Trim());
      }
      catch { }

      // OpenVPN exits when its management client goes away
      Environment.Exit(0);
    }

    private static void command(string line)
    {
      if (Signature != null)
      {
        if (line == "END")
        {
          Signatures.Add(Signature.ToString());
          Signature = null;
        }
        else
        {
          Signature.Append(line);
        }
        return;
      }

      string[] words = line.Split(' ');
      string argument = words.Length > 1 ? words[1] : "";
      switch (words[0])
      {
        // Nothing is answered here, while OpenVPN replies to version with its version lines and
        // END.
        case "version":
          break;
        // Every log command turns real-time logging on here, "log off" included, which in OpenVPN
        // turns it off. Only "all" as the last word replays the cache.
        case "log":
          send("SUCCESS: real-time log notification set to ON");
          if (words.Last() == "all")
          {
            lock (LogCache)
              LogCache.ForEach(send);
            send("END");
          }
          LogOn = true;
          break;
        // Every state command turns notifications on here, "state off" included. "state all" and
        // "state on all" list no past states, unlike OpenVPN, which lists its state history for
        // them.
        case "state":
          StateOn = true;
          send("SUCCESS: real-time state notification set to ON");
          break;
        case "bytecount":
          BytecountInterval = int.Parse(argument);
          send("SUCCESS: bytecount interval changed");
          break;
        // Every hold command releases the hold here. In OpenVPN a bare "hold" only reports the
        // hold flag, "hold on" and "hold off" set it, and only "hold release" releases.
        case "hold":
          send("SUCCESS: hold release succeeded");
          HoldRelease.Set();
          break;
        // Only the word after remote is queued, so the host and port of "remote MOD host port" are
        // dropped and the entry is skipped like any reply but ACCEPT. OpenVPN would connect to the
        // host and port that MOD gives.
        case "remote":
          send("SUCCESS: remote command succeeded");
          Remotes.Add(argument);
          break;
        case "pk-sig":
          Signature = new StringBuilder();
          break;
        case "signal":
          send("SUCCESS: signal " + argument + " thrown");
          if (argument == "SIGTERM")
          {
            log('I', "SIGTERM[hard,] received, process exiting");
            state("EXITING", "SIGTERM");
            Environment.Exit(0);
          }
          if (!InHold)
            Restart.Set();
          break;
        default:
          send("ERROR: unknown command, enter 'help' for more options");
          break;
      }
    }

    // The service sets the named stop event to end the tunnel
    private static void watchExitEvent(string name)
    {
      IntPtr exitEvent = CreateEvent(IntPtr.Zero, true, false, name);
      if (WaitForSingleObject(exitEvent, 0) == 0)
      {
        Console.Error.WriteLine("ERROR: Exit Event ('" + name + "') is signaled");
        Environment.Exit(1);
      }
      new Thread(() =>
      {
        WaitForSingleObject(exitEvent, uint.MaxValue);
        Environment.Exit(0);
      }) { IsBackground = true }.Start();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
    #endregion
  }

  /// <summary>
  /// The connection to the gateway, counting the bytes it really moves.
  /// </summary>
  class Link : IDisposable
  {
    private readonly Socket Socket;
    private readonly bool Stream;
    private readonly byte[] Buffer = new byte[65536];

    public long BytesIn { get; private set; }
    public long BytesOut { get; private set; }
    public IPEndPoint Local { get { return (IPEndPoint)Socket.LocalEndPoint; } }

    private Link(Socket socket, bool stream)
    {
      Socket = socket;
      Stream = stream;
    }

    /// <returns>null when the gateway did not take the connection within the poll timeout.</returns>
    public static Link ConnectTcp(IPEndPoint remote, int poll_timeout)
    {
      Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      IAsyncResult connecting = socket.BeginConnect(remote, null, null);
      if (!connecting.AsyncWaitHandle.WaitOne(poll_timeout * 1000))
      {
        socket.Close();
        return null;
      }
      socket.EndConnect(connecting);

      Link link = new Link(socket, true);
      link.Exchange(HardReset());
      return link;
    }

    /// <returns>null when the gateway did not answer within the poll timeout.</returns>
    public static Link ConnectUdp(IPEndPoint remote, int poll_timeout)
    {
      Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
      socket.Connect(remote);
      Link link = new Link(socket, false);

      // OpenVPN sends its reset again until the gateway answers; an unreachable port is no answer
      for (DateTime deadline = DateTime.Now.AddSeconds(poll_timeout); DateTime.Now < deadline; )
      {
        link.Exchange(HardReset());
        for (DateTime resend = DateTime.Now.AddSeconds(2); DateTime.Now < resend && DateTime.Now < deadline; )
        {
          if (link.BytesIn > 0)
            return link;
          Thread.Sleep(50);
          link.Exchange(null);
        }
      }
      socket.Close();
      return null;
    }

    /// <summary>
    /// Sends a packet (framed with its length on TCP) and takes in whatever the gateway sent.
    /// </summary>
    public void Exchange(byte[] packet)
    {
      try
      {
        if (packet != null)
        {
          byte[] frame = Stream ? new[] { (byte)(packet.Length >> 8), (byte)packet.Length }.Concat(packet).ToArray() : packet;
          BytesOut += Socket.Send(frame);
        }
        while (Socket.Available > 0)
          BytesIn += Socket.Receive(Buffer);
      }
      catch (SocketException) { }
    }

    public void Dispose()
    {
      Socket.Close();
    }

    // OpenVPN's first packet: P_CONTROL_HARD_RESET_CLIENT_V2 with a new session id, no acks and packet id 0
    private static byte[] HardReset()
    {
      return new byte[] { 7 << 3 }.Concat(Program.randomBytes(8)).Concat(new byte[5]).ToArray();
    }
  }
}
