using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using BuddyData;
using BuddyData.Algorithms;
using BuddyData.PKI;
using BuddyOperation;
using BuddyUI;
using Org.BouncyCastle.Crypto;
using Xunit;

namespace IPGraniteBuddy.Tests
{
    public class CentralManagementTests
    {
        /// <summary>A certificate of a test CA, imported, holding one local profile: the token of a first connection.</summary>
        internal static ConnectionToken localToken()
        {
            // A fresh name per call keeps this CA apart from any other imported into the
            // process-wide Instance collections.
            TestCA ca = new TestCA("Managed CA " + Guid.NewGuid());
            // The anchor is imported first so the client certificate issued below has its CA among
            // the trust anchors; 0 is the result the test expects of a successful import.
            Assert.Equal(0, TrustAnchorCollection.Instance.importTrustAnchor(TestCA.WriteFile(Guid.NewGuid() + ".pem", TestCA.Pem(ca.Cert)), out Certificate anchor));
            AsymmetricCipherKeyPair keys = TestCA.EcKeys();
            // The chain holds the client certificate, then the CA; the password must match the one
            // passed to importCentralisedCertificate.
            string pfx = TestCA.WritePfx(Guid.NewGuid() + ".pfx", keys.Private, "password", ca.Issue(keys.Public, "CN=Managed " + Guid.NewGuid()), ca.Cert);
            BuddyCertificate cert = CertificateCollection.Instance.importCentralisedCertificate(pfx, "password", false);
            CertificateCollection.Instance.add(cert);

            // This local profile is not listed by the management server, so the first test expects
            // it to be replaced.
            Profile profile = new Profile() { Name = "First" };
            profile.Devices.Add(new Device("Unknown"));
            profile.Devices[0].Connections.Add(new Connection() { GatewayAddress = "vpn.example" });
            CertificateCollection.Instance.addProfileToCert(cert, profile);
            // The empty system ID is for a first connection, before central management has named a
            // system.
            return IPGSystemCollection.Instance.getConnectionToken(string.Empty, cert.CertID, profile.ProfileID);
        }

        /// <summary>Runs central management for the connected token and waits for its end.</summary>
        private static CentralManagement.CentralManagementCompleteEventArgs runCentralManagement(ConnectionToken token)
        {
            CentralManagement.CentralManagementCompleteEventArgs result = null;
            ManualResetEvent completed = new ManualResetEvent(false);
            // The handler stores the arguments before setting the event, so the result is in place
            // when WaitOne returns on the test thread.
            EventHandler<CentralManagement.CentralManagementCompleteEventArgs> onComplete = (s, e) => { result = e; completed.Set(); };
            // Subscribing before the start means a quick completion cannot be missed.
            CentralManagement.CentralManagementCompleteEvent += onComplete;
            try
            {
                CentralManagement.StartCentralManagement(token);
                // The 60 s bound makes a hung run fail the test instead of blocking the whole
                // suite.
                Assert.True(completed.WaitOne(60000));
            }
            finally
            {
                // The event is static, so a leftover handler would outlive this call; it is
                // removed even when the wait fails.
                CentralManagement.CentralManagementCompleteEvent -= onComplete;
            }
            return result;
        }

        [Fact]
        public void ManagedSystemProfileAlgorithmAndUpdateArriveAfterAConnection()
        {
            ConnectionToken token = localToken();
            // The bytes 0 to 63, so a wrong offset or truncation shows in the byte comparison
            // below.
            byte[] binary = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
            byte[] installer = new byte[] { 1, 2, 3, 4 };
            using (ManagementServer server = new ManagementServer())
            {
                // The system lists the token's certificate ID, which ties it to this client.
                server.Write("system.json", "{\"ID\":\"sys-central\",\"Name\":\"Central\",\"CertificateIDs\":[\"" + token.Certificate.CertID + "\"]}");
                server.Write("profiles/p-remote.json", "{\"ID\":\"p-remote\",\"Name\":\"Managed\",\"Description\":\"From central management\"," +
                             "\"Devices\":[{\"Name\":\"Gateway\",\"Connections\":[{\"GatewayAddress\":\"vpn.example\",\"Protocol\":\"TCP\",\"Port\":\"443\",\"Priority\":0}]}]}");
                server.Write("algorithms/alg-1.ndp", ManagementServer.AlgorithmPackage(
                    "<CustomAlgorithm UUID='alg-1' Name='GRANITE' Slot='1' KeyLength='256' BinFileName='granite.NDE' DSVersion='3.0.0'/>", "granite.NDE", binary));
                // The assertions below expect this version to be announced as an update.
                server.Write("software.json", "[{\"ProductID\":\"76297F2E-7731-3605-9959-98B8BC205903\",\"Buddy\":{\"Version\":\"99.0.0\"},\"Filename\":\"Buddy.msi\"}]");
                server.Write("software/Buddy.msi", installer);

                ApplicationContext.Instance.ManagementIP = server.Address;
                runCentralManagement(token);

                // The system, its managed profile, which replaces the unlisted local one, and its algorithm (both cipher modes, the binary extracted for the system)
                Assert.Equal(new[] { "p-remote" }, token.Certificate.ProfileIDs);
                ConnectionToken managed = IPGSystemCollection.Instance.getConnectionToken("sys-central", token.Certificate.CertID, "p-remote");
                Assert.True(managed.isComplete());
                Assert.True(managed.Profile.RemoteProfile);
                Assert.Equal("vpn.example:443", managed.Profile.getOrderedConnections().Single().GatewayAddress + ":" + managed.Profile.getOrderedConnections().Single().PortString);
                Assert.Contains("alg-1", managed.System.AlgorithmIDs);
                Assert.Equal(new[] { "GRANITE-256-CBC", "GRANITE-256-GCM" },
                             token.Certificate.getAlgorithmStore().getOrderedList().Where(alg => alg.UUID == "alg-1").Select(alg => alg.ToString()).OrderBy(name => name));
                Assert.Equal(binary, File.ReadAllBytes(Path.Combine(token.Certificate.getAlgorithmCollectionPath("sys-central"), "granite.NDE")));

                // The client's status was posted, and the newer software is announced with the installer's hash
                Assert.Contains(token.Certificate.LocalCertPEM.Trim(), File.ReadAllText(Directory.GetFiles(Path.Combine(server.Folder, "posted"), "*-status.json").Single()).Replace("\\n", "\n").Replace("\\r", "\r"));
                Assert.Equal(BuddySettings.SWUpdateStates.Waiting, BuddySettings.Instance.SWUpdateState);
                Assert.EndsWith("/Buddy.msi", BuddySettings.Instance.DownloadURLs.Single().Item1.ToString());
                using (SHA256 sha = SHA256.Create())
                    Assert.Equal(BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", ""), BuddySettings.Instance.DownloadSHA256, StringComparer.OrdinalIgnoreCase);
                // BuddySettings is a singleton, so the pending update is cleared before other runs
                // read it.
                BuddySettings.Instance.ClearUpdateInfo();

                // A later connection: a package added since is attached to the known system; the unchanged profile is kept as it is
                server.Write("algorithms/alg-2.ndp", ManagementServer.AlgorithmPackage(
                    "<CustomAlgorithm UUID='alg-2' Name='BASALT' Slot='2' KeyLength='256' BinFileName='basalt.NDE' DSVersion='3.0.0'/>", "basalt.NDE", binary));
                // This run uses the managed token, whose system is now known.
                runCentralManagement(managed);
                Assert.Contains("alg-2", IPGSystemCollection.Instance.getAlgorithmsInSystem("sys-central"));
                // Same, not Equal: an unchanged profile keeps its object.
                Assert.Same(managed.Profile, token.Certificate.Profiles.getProfile("p-remote"));
                BuddySettings.Instance.ClearUpdateInfo();
            }
        }

        [Fact]
        public void NoManagementServerEndsCancelledAndLogged()
        {
            ConnectionToken token = localToken();
            // Binding port 0 picks a free port; stopping the listener leaves nothing there, so the
            // connection is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            ApplicationContext.Instance.ManagementIP = "127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            CentralManagement.CentralManagementCompleteEventArgs result = runCentralManagement(token);

            // After a failed connection nothing is removed and the local profile stays.
            Assert.Empty(result.algorithms_to_remove);
            Assert.Equal(new[] { token.Profile.ProfileID }, token.Certificate.ProfileIDs);
            Assert.Contains(File.ReadAllLines(UtilityFunctions.GetAppLogPath()), line => line.EndsWith(BuddyUI.Properties.Resources.logManageConnectFailed));
        }

        [Fact]
        public void FileThatIsNotAPackageIsAnUnknownAlgorithm()
        {
            string path = TestCA.WriteFile(Guid.NewGuid() + ".ndp", "not a package");
            // The password is null, since the text has none; the call must throw before any output
            // is used.
            Assert.Throws<AlgorithmCollection.UnknownAlgorithmException>(() => AlgorithmCollection.DecryptAlgorithm(path, null, out Stream tar, out string metadata));
        }
    }
}
