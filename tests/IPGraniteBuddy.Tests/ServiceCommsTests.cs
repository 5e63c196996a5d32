/*
 * Drives a running service through a RoadWarriorServiceClient. The client is built the way
 * ServiceComms builds it: a ServiceCallbackHandler receives the callbacks, and ServiceComms'
 * private completion handlers and generators are reached by reflection. The constructor opens the
 * client, registers for callbacks and subscribes to the ApplicationContext state and byte-count
 * events. Dispose closes any connection, waits for Disconnected and undoes all of that, so each
 * test starts without a tunnel. Tests build a token with unlockedToken, start a hunt with
 * startHunt and then poll shared state with waitFor, because results arrive asynchronously through
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Threading;
using BuddyData;
using BuddyData.Algorithms;
using BuddyData.PKI;
using BuddyOperation;
using BuddyUI;
using BuddyUI.RoadWarriorService;
using Org.BouncyCastle.Crypto;
using RoadWarriorService.Tests;
using Xunit;

namespace IPGraniteBuddy.Tests
{
    /// <summary>
    /// The client's side of the service jobs, against the service started as the README does. ServiceComms' public
    /// methods begin with PrepareService, which Mono's ServiceController cannot serve; these tests do what
    /// ServiceCommsWrapper does after it, with ServiceComms' own generators and completion callbacks.
    /// </summary>
    [Collection("Service")]
    public class ServiceCommsTests : IDisposable
    {
        /// <summary>
        /// The same password protects the PFX written in unlockedToken and unlocks the imported
        /// certificate afterwards.
        /// </summary>
        private const string Password = "token password";
        private readonly RoadWarriorServiceClient Client;
        /// <summary>
        /// Both lists are filled by event handlers that can run on threads other than the test's,
        /// so every read and write takes the list's lock.
        /// </summary>
        private readonly List<ApplicationContext.ConnectStates> States = new List<ApplicationContext.ConnectStates>();
        private readonly List<Tuple<ulong, ulong, int>> Counts = new List<Tuple<ulong, ulong, int>>();

        public ServiceCommsTests()
        {
            // As ServiceComms.ConnectToService builds it: the client's endpoint, the callback handler, its completions.
            // Mono looks the endpoint's contract up in every loaded type and cannot load the client's WPF types,
            // so the endpoint of the client's app.config is read here and handed to the client's constructor.
            ChannelEndpointElement endpoint = ((ClientSection)ConfigurationManager.GetSection("system.serviceModel/client")).Endpoints
                .Cast<ChannelEndpointElement>().Single(e => e.Contract == "RoadWarriorService.IRoadWarriorService");
            // ServiceFixture.Opened takes a factory for the client and returns the client the
            // tests use; the InstanceContext makes a ServiceCallbackHandler the target of the
            // service's duplex callbacks.
            Client = ServiceFixture.Opened(() => new RoadWarriorServiceClient(new InstanceContext(new ServiceCallbackHandler()),
                                                  new NetTcpBinding(endpoint.BindingConfiguration), new EndpointAddress(endpoint.Address)));
            // The async hunt and close calls report completion through these events, and routing
            // them to ServiceComms' private static callbacks handles completion as ServiceComms
            // itself does.
            Client.ConnectionHuntCompleted += serviceCommsCallback<ConnectionHuntCompletedEventArgs>("ConnectionHuntCallback");
            Client.CloseConnectionCompleted += serviceCommsCallback<CloseConnectionCompletedEventArgs>("CloseConnectionCallback");
            // The test fails at construction if the service does not confirm the registration.
            Assert.True(Client.RegisterForCallbacks());

            ApplicationContext.Instance.ConnectStateEvent += onState;
            ApplicationContext.Instance.ByteCountsUpdateEvent += onCounts;
        }

        public void Dispose()
        {
            // The close runs even when no hunt was started, and the wait keeps the next test from
            // starting while the context still reports a connection.
            Client.CloseConnection();
            waitFor(() => ApplicationContext.Instance.ConnectState == ApplicationContext.ConnectStates.Disconnected);
            ApplicationContext.Instance.ConnectStateEvent -= onState;
            ApplicationContext.Instance.ByteCountsUpdateEvent -= onCounts;
            // Callbacks are cleared while the channel can still carry the call, because Abort then
            // tears the channel down without waiting on the service.
            Client.ClearCallbacks();
            Client.Abort();
        }

        private void onState(object sender, ApplicationContext.ApplicationContextEventArgs e)
        {
            lock (States) States.Add((ApplicationContext.ConnectStates)e.new_value);
        }

        private void onCounts(object sender, ApplicationContext.ApplicationContextEventArgs e)
        {
            lock (Counts) Counts.Add((Tuple<ulong, ulong, int>)e.new_value);
        }

        /// <summary>
        /// Looks up the named private static method of BuddyOperation.ServiceComms and binds it as
        /// an event handler. If the name is not found, GetMethod returns null and CreateDelegate
        /// throws; a mismatched signature also throws. Either way the constructor fails.
        /// </summary>
        private static EventHandler<T> serviceCommsCallback<T>(string name)
        {
            MethodInfo method = typeof(ServiceCallbackHandler).Assembly.GetType("BuddyOperation.ServiceComms").GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
            return (EventHandler<T>)Delegate.CreateDelegate(typeof(EventHandler<T>), method);
        }

        /// <summary>
        /// Invokes a one-argument private static generator of ServiceComms on the source and
        /// returns the result untyped; startHunt casts the results into the token, connection and
        /// algorithm inputs of the hunt.
        /// </summary>
        private static object generate(string name, object source)
        {
            return typeof(ServiceCallbackHandler).Assembly.GetType("BuddyOperation.ServiceComms").GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { source });
        }

        /// <summary>
        /// Checks the condition, then sleeps 100 ms between checks, and fails with "timed out" once
        /// 30 seconds, the default, have passed. The condition is checked again after each sleep,
        /// so a result that arrives just before the deadline is still seen.
        /// </summary>
        private static void waitFor(Func<bool> condition, int seconds = 30)
        {
            for (DateTime deadline = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(100))
                Assert.True(DateTime.Now < deadline, "timed out");
        }

        /// <summary>A certificate of a test CA, imported and unlocked, holding a profile with these gateways.</summary>
        internal static ConnectionToken unlockedToken(params Connection[] gateways)
        {
            // Each call creates its own CA with a unique name and imports it as a trust anchor,
            // which must return 0, so tokens from different tests never share a CA.
            TestCA ca = new TestCA("Service CA " + Guid.NewGuid());
            Assert.Equal(0, TrustAnchorCollection.Instance.importTrustAnchor(TestCA.WriteFile(Guid.NewGuid() + ".pem", TestCA.Pem(ca.Cert)), out Certificate anchor));
            AsymmetricCipherKeyPair keys = TestCA.RsaKeys();
            // A fresh RSA key pair gets a certificate with a unique subject from that CA. The
            // private key, the certificate and the CA certificate go into a password-protected
            // PFX, which is imported and added to the collection.
            string pfx = TestCA.WritePfx(Guid.NewGuid() + ".pfx", keys.Private, Password, ca.Issue(keys.Public, "CN=Road Warrior " + Guid.NewGuid()), ca.Cert);
            BuddyCertificate cert = CertificateCollection.Instance.importCentralisedCertificate(pfx, Password, false);
            CertificateCollection.Instance.add(cert);

            // The profile has one device, named Unknown, whose connections are the given gateways
            // in order. The certificate is unlocked before the token is looked up with an empty
            // system ID.
            Profile profile = new Profile() { Name = "Hunt" };
            profile.Devices.Add(new Device("Unknown"));
            profile.Devices[0].Connections.AddRange(gateways);
            CertificateCollection.Instance.addProfileToCert(cert, profile);
            CertificateCollection.Instance.bc_unlock(Password, cert);
            return IPGSystemCollection.Instance.getConnectionToken(string.Empty, cert.CertID, profile.ProfileID);
        }

        /// <summary>
        /// Starts the hunt as StartConnectionHunt does. A silent gateway is given up after 2 seconds instead of the
        /// settings' minute, and the TCP gateway is the test's own, on a port of its own.
        /// </summary>
        private void startHunt(ConnectionToken token, string tcp_port = null)
        {
            // The list is generated from the profile, so its entries and their TCP flags follow
            // the gateways passed to unlockedToken.
            List<ConnectionInfo> connections = (List<ConnectionInfo>)generate("GenerateConnectionInfo", token.Profile);
            foreach (ConnectionInfo conn in connections)
            {
                // The 2-second poll timeout applies to every entry. Only TCP entries get the given
                // port; UDP entries keep their generated port, and with tcp_port left null a TCP
                // entry's port becomes null.
                conn.ServerPollTimeout = 2;
                conn.Port = conn.ProtocolIsTcp ? tcp_port : conn.Port;
            }
            Client.ConnectionHuntAsync((TokenInfo)generate("GenerateTokenInfo", token), connections, (List<AlgorithmInfo>)generate("GenerateAlgorithmInfo", token));
            // The state is set right after the async call, so BusyConnecting can be recorded both
            // here and from the service's callbacks; the first test compares distinct states for
            // that reason.
            ApplicationContext.Instance.ConnectState = ApplicationContext.ConnectStates.BusyConnecting;
        }

        private static Connection gateway(Connection.Protocols protocol, int priority = 0)
        {
            // Every gateway is on the local host; priority defaults to 0, and the first test gives
            // its TCP gateway 1.
            return new Connection() { GatewayAddress = "127.0.0.1", Protocol = protocol, Priority = priority };
        }

        [Fact]
        public void HuntConnectsToTheGatewayThatAnswersReportsAndCloses()
        {
            using (EchoGateway echo = new EchoGateway())
            {
                // Only the TCP gateway is pointed at EchoGateway's port, and the index asserted
                // below shows that the hunt ended on that second entry rather than on the UDP one.
                ConnectionToken token = unlockedToken(gateway(Connection.Protocols.UDP), gateway(Connection.Protocols.TCP, 1));
                startHunt(token, echo.Port);

                waitFor(() => ApplicationContext.Instance.ConnectState == ApplicationContext.ConnectStates.Connected);
                Assert.Equal(1, ApplicationContext.Instance.ConnectionIndex);
                // Waits until some recorded update has both byte totals above zero and 2 as its
                // third item, whatever earlier updates held.
                waitFor(() => { lock (Counts) return Counts.Any(count => count.Item1 > 0 && count.Item2 > 0 && count.Item3 == 2); });
                Assert.Equal(ServiceFixture.AssignedIP, Client.GetClientIP());
                Assert.Equal(ServiceFixture.ManagementIP, Client.GetManagementIP());
                Assert.Equal("AES-256-GCM", BuiltInAlgorithmCollection.Instance.getAlgorithmNameFromLogString(Client.GetCipherIDLog()));
                // The log line ends with the profile's gateway address, followed by the start-up
                // completion text, so it shows the per-token log file is being written during the
                // tunnel.
                waitFor(() => File.Exists(token.getLogPath()) && File.ReadAllLines(token.getLogPath()).Any(line => line.EndsWith("127.0.0.1:1194 >  Initialization Sequence Completed")));

                // The close uses the async call so that its completion passes through the
                // CloseConnectionCallback bound in the constructor.
                Client.CloseConnectionAsync();
                waitFor(() => ApplicationContext.Instance.ConnectState == ApplicationContext.ConnectStates.Disconnected);
                lock (States)
                    Assert.Equal(new[] { ApplicationContext.ConnectStates.BusyConnecting, ApplicationContext.ConnectStates.Connected, ApplicationContext.ConnectStates.Disconnected },
                                 States.Distinct().ToArray());
                // After the close, the certificate's LocalKeyPEM is null.
                Assert.Null(token.Certificate.LocalKeyPEM);
            }
        }

        [Fact]
        public void FailingHuntEndsDisconnectedWithTheErrorItCaused()
        {
            // A single UDP gateway with no echo server behind it: the hunt must end Disconnected,
            // and the service's error list must hold exactly one SERVER_POLL entry.
            startHunt(unlockedToken(gateway(Connection.Protocols.UDP)));

            // Reads the last recorded state rather than the property, so it waits for a transition
            // recorded after the hunt began.
            waitFor(() => { lock (States) return States.LastOrDefault() == ApplicationContext.ConnectStates.Disconnected; });
            Assert.Equal(new List<ConnectionErrorTypes> { ConnectionErrorTypes.SERVER_POLL }, Client.GetConnectionErrors());
        }

        [Fact]
        public void EventLogAndLockSettingAreAnswered()
        {
            // These calls only have to return from the service without a fault; nothing they
            // change is asserted.
            Client.LogApplicationEvent(new EventLogMsg() { LogType = EventLogEntryType.Information, ClassID = "Tests", FunctionID = "Answered", EventDescription = "event" });
            Client.setLogoutOnSessionLock(true);
            Client.setLogoutOnSessionLock(false);

            // Through ServiceComms, which cannot prepare the service here: the failure is logged once, not again through the service
            Logging.EventLogError("Tests", "Unanswered", "event");
            Assert.Contains(File.ReadAllLines(UtilityFunctions.GetAppLogPath()), line => line.Contains("ERR:"));
            // ... and a question it cannot ask is answered with nothing
            Assert.Empty(ServiceComms.GetConnectionErrors());
        }
    }
}
