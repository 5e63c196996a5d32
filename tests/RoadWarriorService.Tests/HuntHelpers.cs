/*
 * Test helpers for a service that reports through callbacks. A recorder collects callback values
 * under its own lock and lets a test poll until a condition holds. An echo listener plays the TCP
 * gateway on a free loopback port. Static builders make connection settings, a one-entry algorithm
 * list and a token with a freshly generated self-signed certificate, and a check scans /proc for a
 * running tunnel process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using RoadWarriorServiceWCF;

namespace RoadWarriorService.Tests
{
  /// <summary>
  /// Records what the service sends to a registered client.
  /// </summary>
  [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
  public class CallbackRecorder : IRoadWarriorServiceNotification
  {
    /// <summary>
    /// Callbacks may arrive on several threads at once (ConcurrencyMode.Multiple), so these lists
    /// are read and written only under lock(this), as WaitFor does.
    /// </summary>
    public readonly List<int> Connections = new List<int>();
    public readonly List<MessageTypes> Statuses = new List<MessageTypes>();
    public readonly List<ulong> BytesIn = new List<ulong>();
    public readonly List<string> Logs = new List<string>();

    public void NewConnection(int index) { lock (this) Connections.Add(index); }
    public void NewByteCounts(ulong bytes_in, ulong bytes_out, int interval) { lock (this) BytesIn.Add(bytes_in); }
    public void NewStatus(TokenIDs ids, MessageTypes message_type) { lock (this) Statuses.Add(message_type); }
    public void NewConnectionLog(TokenIDs ids, int connection_index, ConnectionLog msg) { lock (this) Logs.Add(msg.LogMsg); }

    /// <summary>
    /// Checks the condition under the same lock every 100 ms and throws once the deadline has
    /// passed. The message lists the statuses seen so far, so with the default 30 seconds there are
    /// about 300 checks before the error.
    /// </summary>
    public void WaitFor(Func<CallbackRecorder, bool> condition, int seconds = 30)
    {
      for (DateTime deadline = DateTime.Now.AddSeconds(seconds); ; Thread.Sleep(100))
      {
        lock (this)
        {
          if (condition(this))
            return;
        }
        if (DateTime.Now > deadline)
          throw new TimeoutException("Statuses: " + string.Join(" ", Statuses));
      }
    }
  }

  /// <summary>
  /// A gateway of the test: a TCP listener that echoes what the tunnel sends.
  /// </summary>
  public sealed class EchoGateway : IDisposable
  {
    /// <summary>
    /// Port 0 lets the OS pick a free loopback port, which Port reads back after Start.
    /// </summary>
    private readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);

    public EchoGateway()
    {
      Listener.Start();
      // Only the first accepted connection is served. Each chunk read is written straight back
      // until the peer closes and Read returns 0. Exceptions, such as those from Stop ending a
      // pending accept, are swallowed so the background task just ends.
      Task.Run(() =>
      {
        try
        {
          using (NetworkStream stream = Listener.AcceptTcpClient().GetStream())
          {
            byte[] buffer = new byte[4096];
            for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0; )
              stream.Write(buffer, 0, read);
          }
        }
        catch { }
      });
    }

    public string Port { get { return ((IPEndPoint)Listener.LocalEndpoint).Port.ToString(); } }

    public void Dispose() { Listener.Stop(); }
  }

  public static class Hunt
  {
    public static ConnectionInfo Tcp(string port)
    {
      return new ConnectionInfo { GatewayAddress = "127.0.0.1", Port = port, ProtocolIsTcp = true, ServerPollTimeout = 2, RetryWaitTimeout = 1, MaxConnectionRetry = 1 };
    }

    // A UDP port that nobody answers
    public static ConnectionInfo SilentUdp()
    {
      // The socket is bound only to obtain a free port and is closed when the using block ends, so
      // nothing listens on the returned port.
      using (UdpClient closed = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
      {
        string port = ((IPEndPoint)closed.Client.LocalEndPoint).Port.ToString();
        return new ConnectionInfo { GatewayAddress = "127.0.0.1", Port = port, ServerPollTimeout = 2, RetryWaitTimeout = 1, MaxConnectionRetry = 1 };
      }
    }

    public static List<AlgorithmInfo> Algorithms()
    {
      return new List<AlgorithmInfo> { new AlgorithmInfo { Name = "AES", KeyLength = 256, CipherModeIsGCM = true, IsBuiltIn = true } };
    }

    /// <summary>
    /// A token with a self-signed certificate; its key is the certificate's, or another one of the same kind.
    /// </summary>
    public static TokenInfo Token(bool ec, bool matchingKey = true)
    {
      // EC keys are 256 bits and RSA keys 2048 bits.
      IAsymmetricCipherKeyPairGenerator generator = GeneratorUtilities.GetKeyPairGenerator(ec ? "EC" : "RSA");
      generator.Init(new KeyGenerationParameters(new SecureRandom(), ec ? 256 : 2048));
      AsymmetricCipherKeyPair keys = generator.GenerateKeyPair();

      X509V3CertificateGenerator certificate = new X509V3CertificateGenerator();
      X509Name name = new X509Name("CN=Road Warrior Test");
      certificate.SetSerialNumber(BigInteger.One);
      certificate.SetIssuerDN(name);
      certificate.SetSubjectDN(name);
      certificate.SetNotBefore(DateTime.UtcNow.AddDays(-1));
      certificate.SetNotAfter(DateTime.UtcNow.AddDays(1));
      certificate.SetPublicKey(keys.Public);
      // Self-signed: the subject equals the issuer and the certificate's own private key signs it.
      // It has serial 1 and is valid from one day before to one day after now.
      string certPem = pem(certificate.Generate(new Asn1SignatureFactory(ec ? "SHA256withECDSA" : "SHA256withRSA", keys.Private)));

      // The one PEM serves as both CA and certificate. When matchingKey is false, KeyPEM holds a
      // second pair from the same generator, which does not match the certificate's public key.
      return new TokenInfo
      {
        IDs = new TokenIDs { ProfileID = Guid.NewGuid().ToString(), CertificateID = "certificate", SystemID = "system" },
        CaPEM = certPem,
        CertPEM = certPem,
        KeyPEM = pem((matchingKey ? keys : generator.GenerateKeyPair()).Private),
        AlgorithmsPath = Path.GetTempPath()
      };
    }

    public static bool TunnelRunning()
    {
      // Each /proc entry's cmdline is read. Entries that are not processes, or processes that exit
      // meanwhile, throw and count as no match.
      return Directory.GetDirectories("/proc").Any(dir =>
      {
        try { return File.ReadAllText(Path.Combine(dir, "cmdline")).Contains("RoadWarriorTunnel.exe"); }
        catch { return false; }
      });
    }

    /// <summary>
    /// PemWriter turns either a certificate or a private key into PEM text.
    /// </summary>
    private static string pem(object item)
    {
      StringWriter text = new StringWriter();
      new PemWriter(text).WriteObject(item);
      return text.ToString();
    }
  }
}
