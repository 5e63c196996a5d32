using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using RoadWarriorServiceWCF;
using Xunit;

namespace RoadWarriorService.Tests
{
  /// <summary>
  /// xUnit creates a new instance for every test, so each test has its own recorder and channel to
  /// the one service.
  /// </summary>
  [Collection("Service")]
  public class ServiceTests : IDisposable
  {
    private readonly CallbackRecorder Recorder = new CallbackRecorder();
    private readonly IRoadWarriorService Service;

    public ServiceTests()
    {
      Service = ServiceFixture.Connect(Recorder);
    }

    /// <summary>
    /// Closes any tunnel and drops the callbacks, so the next test starts with nothing connected.
    /// </summary>
    public void Dispose()
    {
      Service.CloseConnection();
      Service.ClearCallbacks();
      ((ICommunicationObject)Service).Abort();
    }

    [Fact]
    public void StartedServiceAnswersOverNetTcp()
    {
      Assert.False(Service.GetConnectingOrConnected());
      Assert.Equal(-1, Service.GetConnectionIndex());

      // A hunt without a connection list has nothing to try
      Assert.Equal(0, Service.ConnectionHunt(Hunt.Token(ec: false), null, Hunt.Algorithms()));
      Assert.False(Service.GetConnectingOrConnected());
    }

    [Fact]
    public void HuntSkipsASilentGatewayConnectsToTheNextAndCloses()
    {
      using (EchoGateway gateway = new EchoGateway())
      {
        Assert.True(Service.RegisterForCallbacks());
        TokenInfo token = Hunt.Token(ec: false);

        // The silent UDP gateway is index 0 and must fail its 2 s poll, giving S_RECONNECTING and
        // SERVER_POLL, before index 1 connects.
        Service.ConnectionHunt(token, new List<ConnectionInfo> { Hunt.SilentUdp(), Hunt.Tcp(gateway.Port) }, Hunt.Algorithms());
        // Non-zero inbound bytes show that data went through the echo gateway.
        Recorder.WaitFor(r => r.Statuses.Contains(MessageTypes.S_CONNECTED) && r.BytesIn.Any(bytes => bytes > 0) && r.Logs.Count > 0);

        Assert.True(Recorder.Connections.IndexOf(0) < Recorder.Connections.IndexOf(1));
        Assert.Contains(MessageTypes.S_RECONNECTING, Recorder.Statuses);
        Assert.Equal(1, Service.GetConnectionIndex());
        Assert.Equal(token.IDs.ProfileID, Service.GetTokenIDs().ProfileID);
        Assert.Equal(ServiceFixture.AssignedIP, Service.GetClientIP());
        Assert.Equal(ServiceFixture.ManagementIP, Service.GetManagementIP());
        // An RSA key gives the ECDHE-RSA suite, while an EC key gives ECDSA.
        Assert.StartsWith("Control Channel: TLSv1.2, cipher TLS-ECDHE-RSA-WITH-AES-256-GCM", Service.GetCipherIDLog());
        Assert.Contains(ConnectionErrorTypes.SERVER_POLL, Service.GetConnectionErrors());

        Assert.True(Service.CloseConnection());
        // Closing reports connection index -1 as the last connection event.
        Recorder.WaitFor(r => r.Statuses.Contains(MessageTypes.S_DISCONNECTED) && r.Connections.Last() == -1);
        Assert.False(Service.GetConnectingOrConnected());
        Assert.Equal(-1, Service.GetConnectionIndex());
        Assert.Equal("", Service.GetClientIP());
        // The recorder is used only as a poller. The tunnel process must be gone within 10 s.
        Recorder.WaitFor(r => !Hunt.TunnelRunning(), 10);
      }
    }

    [Fact]
    public void HuntSignsWithAnEcKey()
    {
      using (EchoGateway gateway = new EchoGateway())
      {
        Assert.True(Service.RegisterForCallbacks());

        Service.ConnectionHunt(Hunt.Token(ec: true), new List<ConnectionInfo> { Hunt.Tcp(gateway.Port) }, Hunt.Algorithms());
        Recorder.WaitFor(r => r.Statuses.Contains(MessageTypes.S_CONNECTED));

        Assert.Contains("ECDSA", Service.GetCipherIDLog());
      }
    }

    [Fact]
    public void HuntWithAKeyThatIsNotTheCertificatesIsRefused()
    {
      using (EchoGateway gateway = new EchoGateway())
      {
        Assert.True(Service.RegisterForCallbacks());

        Service.ConnectionHunt(Hunt.Token(ec: false, matchingKey: false), new List<ConnectionInfo> { Hunt.Tcp(gateway.Port) }, Hunt.Algorithms());
        // With a key that does not fit the certificate, the hunt ends disconnected with
        // TLS_UNKNOWN and never connects.
        Recorder.WaitFor(r => r.Statuses.Contains(MessageTypes.S_DISCONNECTED));

        Assert.False(Service.GetConnectingOrConnected());
        Assert.DoesNotContain(MessageTypes.S_CONNECTED, Recorder.Statuses);
        Assert.Contains(ConnectionErrorTypes.TLS_UNKNOWN, Service.GetConnectionErrors());
      }
    }

    [Fact]
    public void OvpnHoldsEachConnectionWithItsProxy()
    {
      // No service is involved; the ".example" hosts only appear in the written configuration.
      ConnectionInfo tcp = Hunt.Tcp("443");
      tcp.GatewayAddress = "gateway.example";
      tcp.ProxyIsEnabled = tcp.ProxyIsHttp = true;
      tcp.ProxyAddress = "proxy.example";
      tcp.ProxyPort = "8080";
      ConnectionInfo udp = Hunt.SilentUdp();
      udp.Port = "1194";
      udp.ProxyIsEnabled = true;
      udp.ProxyAddress = "socks.example";
      udp.ProxyPort = "1080";

      var generate = typeof(TokenInfo).Assembly.GetType("RoadWarriorServiceWCF.Configuration")
        .GetMethod("GenerateOvpnConfig", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
      var arguments = (List<string>)generate.Invoke(null, new object[] { Hunt.Token(ec: false), new List<ConnectionInfo> { tcp, udp }, Hunt.Algorithms() });
      // The first argument holds the configuration path in double quotes.
      string[] ovpn = File.ReadAllLines(arguments[0].Split('"')[1]);

      Assert.Contains("data-ciphers AES-256-GCM", ovpn);
      // Blocks follow the list order, and explicit-exit-notify appears only in the UDP block.
      Assert.Equal(new[] { "<connection>", "proto tcp-client", "server-poll-timeout 2", "connect-retry 1", "connect-retry-max 1",
                           "remote gateway.example 443", "http-proxy proxy.example 8080", "</connection>",
                           "<connection>", "proto udp", "server-poll-timeout 2", "connect-retry 1", "connect-retry-max 1",
                           "remote 127.0.0.1 1194", "explicit-exit-notify", "socks-proxy socks.example 1080", "</connection>" },
                   ovpn.SkipWhile(line => line != "<connection>"));
    }
  }
}
