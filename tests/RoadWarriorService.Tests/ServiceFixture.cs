using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using RoadWarriorServiceWCF;
using Xunit;

namespace RoadWarriorService.Tests
{
  /// <summary>
  /// Starts the built service as the README does (mono-service) and stops it when the tests are done.
  /// </summary>
  public sealed class ServiceFixture : IDisposable
  {
    /// <summary>
    /// The service's net.tcp port (11196); portsInUse looks for it as hex 2BBC.
    /// </summary>
    public const string Address = "net.tcp://127.0.0.1:11196/RoadWarriorService";
    private const string LockFile = "/tmp/RoadWarriorService.lock";
    public const string AssignedIP = "10.8.0.6";
    public const string ManagementIP = "10.8.0.1";

    public static readonly string Root = findRoot();
    /// <summary>
    /// The build configuration follows the one the tests were built in.
    /// </summary>
    public static readonly string ServiceDir = Path.Combine(Root, "RoadWarriorService", "bin",
      AppDomain.CurrentDomain.BaseDirectory.Contains("/Release/") ? "Release" : "Debug", "net48");

    // The test assemblies run at once: each takes its turn with the one service by holding this port
    private readonly TcpListener Turn = takeTurn();

    /// <summary>
    /// Waits at most 90 s for old sockets, then starts anyway.
    /// </summary>
    public ServiceFixture()
    {
      for (DateTime deadline = DateTime.Now.AddSeconds(90); portsInUse() && DateTime.Now < deadline; Thread.Sleep(500)) { }
      // Dispose takes the service's process ID from this file, so none may be left from an earlier
      // run.
      File.Delete(LockFile);
      // The service process outlives this launcher, since Dispose later finds it through the lock
      // file. Readiness is found by probing below.
      Process.Start(new ProcessStartInfo("mono-service", "-l:" + LockFile + " -d:" + ServiceDir + " RoadWarriorService.exe")
      {
        UseShellExecute = false,
        EnvironmentVariables =
        {
          { "LD_PRELOAD", Path.Combine(Root, "stubs", "kernel32", "libkernel32.so") },
          { "ROADWARRIOR_TUNNEL_ASSIGNED_IP", AssignedIP },
          { "ROADWARRIOR_TUNNEL_MANAGEMENT_IP", ManagementIP }
        }
      }).WaitForExit();

      // Probes every 200 ms for up to 30 s.
      for (DateTime deadline = DateTime.Now.AddSeconds(30); !answers(); Thread.Sleep(200))
      {
        if (DateTime.Now > deadline)
          throw new TimeoutException("The service did not start");
      }
    }

    public void Dispose()
    {
      // kill sends SIGTERM. The turn is released only after the service has exited or 20 s have
      // passed, so the next assembly starts on a free port.
      Process service = Process.GetProcessById(int.Parse(File.ReadAllText(LockFile).Trim()));
      Process.Start("kill", service.Id.ToString()).WaitForExit();
      service.WaitForExit(20000);
      Turn.Stop();
    }

    /// <summary>
    /// A channel to the service, as the client's endpoint opens it.
    /// </summary>
    public static IRoadWarriorService Connect(IRoadWarriorServiceNotification callback)
    {
      // 1 MB (1048576) raises the binding's default quotas of 65536 bytes per message and 8192
      // characters per string.
      NetTcpBinding binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 1048576 };
      binding.ReaderQuotas.MaxStringContentLength = 1048576;
      DuplexChannelFactory<IRoadWarriorService> factory = new DuplexChannelFactory<IRoadWarriorService>(new InstanceContext(callback), binding, Address);
      return Opened(() => factory.CreateChannel());
    }

    /// <summary>
    /// Creates and opens a channel, again when it does not open: Mono's listener can leave an accepted connection
    /// unread (its accept queue is not thread-safe), and Mono's open then waits without its timeout.
    /// </summary>
    public static T Opened<T>(Func<T> create) where T : class
    {
      // At most three attempts, each given 10 s. An open thread that hangs is abandoned; being a
      // background thread, it cannot keep the process alive. Only socket and communication errors
      // are retried, after 500 ms.
      for (int attempt = 1; ; ++attempt)
      {
        T channel = null;
        Exception error = null;
        Thread open = new Thread(() =>
        {
          try { ((ICommunicationObject)(channel = create())).Open(); }
          catch (Exception e) { error = e; }
        }) { IsBackground = true };
        open.Start();
        if (open.Join(10000))
        {
          if (error == null)
            return channel;
          if (attempt == 3 || !(error is SocketException || error is CommunicationException))
            throw error;
          Thread.Sleep(500);
        }
        else if (attempt == 3)
          throw new TimeoutException("The service did not take the connection");
      }
    }

    private static TcpListener takeTurn()
    {
      for (;;)
      {
        try
        {
          // Only one process can listen on 11197, so the others retry every 500 ms until it is
          // freed.
          TcpListener turn = new TcpListener(IPAddress.Loopback, 11197);
          turn.Start();
          return turn;
        }
        catch (SocketException)
        {
          Thread.Sleep(500);
        }
      }
    }

    /// <summary>
    /// Any other exception, including the TimeoutException from Opened, leaves the fixture's
    /// constructor.
    /// </summary>
    private static bool answers()
    {
      try
      {
        IRoadWarriorService probe = Connect(new CallbackRecorder());
        probe.GetConnectingOrConnected();
        ((ICommunicationObject)probe).Abort();
        return true;
      }
      catch (Exception e) when (e is SocketException || e is CommunicationException)
      {
        return false;
      }
    }

    // A port that the last service's connections still hold (TIME_WAIT) cannot be listened on; a socket's second field is its local address
    private static bool portsInUse()
    {
      return File.ReadAllLines("/proc/net/tcp").Skip(1)
        .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1])
        .Any(local => local == "0100007F:2BBB" || local == "0100007F:2BBC");
    }

    private static string findRoot()
    {
      string dir = AppDomain.CurrentDomain.BaseDirectory;
      // The tests must run inside the solution's directory tree.
      while (!File.Exists(Path.Combine(dir, "IPGraniteBuddy.sln")))
        dir = Path.GetDirectoryName(dir);
      return dir;
    }
  }

  /// <summary>
  /// All classes in the "Service" collection share one fixture and run one after another.
  /// </summary>
  [CollectionDefinition("Service")]
  public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
