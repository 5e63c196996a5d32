/*
 * Tests the software update download and the health hints against a local ManagementServer serving
 * a 4096-byte installer. Each test records update states from the BuddySettings singleton and
 * signals Completed when Update raises DownloadCompleteEvent, so the download tests block on that
 * event instead of polling. Dispose removes both handlers, clears the saved update info, deletes
 * the downloaded file and stops the server, so singleton state does not leak into the next test.
 * Update info is saved as URLs plus an expected SHA-256 hex string, and the tests check that a
 * matching download is kept and a mismatching one is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using BuddyData;
using BuddyData.Algorithms;
using BuddyData.PKI;
using BuddyOperation;
using Org.BouncyCastle.Crypto;
using Xunit;

namespace IPGraniteBuddy.Tests
{
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// Each byte is i * 7 truncated to a byte: for example, i = 37 gives 259, which is stored
        /// as 3. The content only has to be known, so that the download can be compared and hashed.
        /// </summary>
        private static readonly byte[] Installer = Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray();
        private readonly ManagementServer Server = new ManagementServer();
        private readonly Uri InstallerUrl;
        private readonly List<BuddySettings.SWUpdateStates> States = new List<BuddySettings.SWUpdateStates>();
        /// <summary>
        /// Starts unset, is set by onComplete and is never reset, so each test waits for one
        /// completion only.
        /// </summary>
        private readonly ManualResetEvent Completed = new ManualResetEvent(false);

        public UpdateTests()
        {
            Server.Write("software/Buddy.msi", Installer);
            InstallerUrl = new Uri("http://" + Server.Address + "/rwms/v2/software/Buddy.msi");
            BuddySettings.Instance.SWUpdateStateEvent += onState;
            Update.DownloadCompleteEvent += onComplete;
        }

        public void Dispose()
        {
            BuddySettings.Instance.SWUpdateStateEvent -= onState;
            Update.DownloadCompleteEvent -= onComplete;
            BuddySettings.Instance.ClearUpdateInfo();
            File.Delete(UtilityFunctions.GetUpdatePath());
            Server.Dispose();
        }

        /// <summary>
        /// The lock is taken because the state event can be raised from the download's thread
        /// instead of the test's.
        /// </summary>
        private void onState(object sender, BuddySettings.SWUpdateStateEventArgs e) { lock (States) States.Add(e.new_value); }

        private void onComplete(object sender, EventArgs e) { Completed.Set(); }

        /// <summary>
        /// Gives the lowercase hex digest without dashes: bytes 0xAB 0x01 become "AB-01", then
        /// "AB01", then "ab01". This is the form passed to SaveUpdateInfo as the expected hash.
        /// </summary>
        private static string sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void AnnouncedUpdateIsDownloadedAndChecked()
        {
            // With the tunnel flag false and a matching hash, IsDownloadPossible is true while no
            // connection exists.
            BuddySettings.Instance.SaveUpdateInfo(new List<Tuple<Uri, bool>> { Tuple.Create(InstallerUrl, false) }, sha256(Installer));
            Assert.True(Update.IsDownloadPossible());

            Update.StartDownload();

            // Waits up to 30 seconds for DownloadCompleteEvent; the file at the update path must
            // then hold exactly the installer bytes.
            Assert.True(Completed.WaitOne(30000));
            Assert.Equal(Installer, File.ReadAllBytes(UtilityFunctions.GetUpdatePath()));
            // Only the first two recorded states are checked. The empty DownloadURLs shows that
            // the saved URLs are cleared after a successful download.
            Assert.Equal(new[] { BuddySettings.SWUpdateStates.Waiting, BuddySettings.SWUpdateStates.BusyDownloading }, States.Take(2).ToArray());
            Assert.Empty(BuddySettings.Instance.DownloadURLs);
        }

        [Fact]
        public void UpdateWithAnotherHashIsDroppedAndAnnouncedAgain()
        {
            // The expected hash is that of the single byte 1, so the downloaded installer cannot
            // match it.
            BuddySettings.Instance.SaveUpdateInfo(new List<Tuple<Uri, bool>> { Tuple.Create(InstallerUrl, false) }, sha256(new byte[] { 1 }));

            Update.StartDownload();

            Assert.True(Completed.WaitOne(30000));
            // A mismatching download still raises completion, but it leaves no file at the update
            // path and logs the integrity failure.
            Assert.False(File.Exists(UtilityFunctions.GetUpdatePath()));
            Assert.Contains(File.ReadAllLines(UtilityFunctions.GetAppLogPath()), line => line.EndsWith(BuddyUI.Properties.Resources.logUpdateSoftwareIntegrityFailed));
            // After the first recorded state, the download goes to BusyDownloading and then back
            // to Waiting, which keeps the update announced.
            Assert.Equal(new[] { BuddySettings.SWUpdateStates.BusyDownloading, BuddySettings.SWUpdateStates.Waiting }, States.Skip(1).ToArray());

            // An update reachable only through the tunnel waits for a connection
            BuddySettings.Instance.SaveUpdateInfo(new List<Tuple<Uri, bool>> { Tuple.Create(InstallerUrl, true) }, sha256(Installer));
            Assert.False(Update.IsDownloadPossible());
        }

        [Fact]
        public void EachHealthHintFollowsItsCondition()
        {
            // All stored certificates are removed first so that NoConnectionToken starts true.
            // CheckHealth returns a bool array indexed by the HealthCheckIDs value.
            foreach (BuddyCertificate stored in CertificateCollection.Instance.ToList())
                CertificateCollection.Instance.remove(stored);
            Func<HealthCheck.HealthCheckIDs, bool> hint = id => HealthCheck.CheckHealth()[(int)id];

            Assert.True(hint(HealthCheck.HealthCheckIDs.NoConnectionToken));
            // The token that CentralManagementTests.localToken creates turns NoConnectionToken
            // off.
            ConnectionToken token = CentralManagementTests.localToken();
            Assert.False(hint(HealthCheck.HealthCheckIDs.NoConnectionToken));

            Assert.False(hint(HealthCheck.HealthCheckIDs.CertificateProblem));
            TestCA ca = new TestCA("Expiring CA " + Guid.NewGuid());
            TrustAnchorCollection.Instance.importTrustAnchor(TestCA.WriteFile(Guid.NewGuid() + ".pem", TestCA.Pem(ca.Cert)), out Certificate anchor);
            AsymmetricCipherKeyPair keys = TestCA.EcKeys();
            // A certificate for an EC key, issued with the extra argument 3, raises
            // CertificateProblem while it is stored and clears it once it is removed.
            BuddyCertificate expiring = CertificateCollection.Instance.importCentralisedCertificate(
                TestCA.WritePfx(Guid.NewGuid() + ".pfx", keys.Private, "password", ca.Issue(keys.Public, "CN=Expiring", 3), ca.Cert), "password", false);
            CertificateCollection.Instance.add(expiring);
            Assert.True(hint(HealthCheck.HealthCheckIDs.CertificateProblem));
            CertificateCollection.Instance.remove(expiring);
            Assert.False(hint(HealthCheck.HealthCheckIDs.CertificateProblem));

            // A managed algorithm whose binary is absent sets AlgorithmMissing. Writing a one-byte
            // file of that name into the certificate's algorithm folder for an empty system ID
            // clears the hint, so the hint follows the file's presence and not its content.
            Algorithm custom = new Algorithm() { UUID = "alg-missing", Name = "GRANITE", KeyLength = 256, BinFileName = "missing.NDE" };
            token.Certificate.getAlgorithmStore().addManagedAlgorithm(custom, null, string.Empty, token.Certificate.CertID);
            Assert.True(hint(HealthCheck.HealthCheckIDs.AlgorithmMissing));
            File.WriteAllBytes(Path.Combine(token.Certificate.getAlgorithmCollectionPath(string.Empty), "missing.NDE"), new byte[] { 1 });
            Assert.False(hint(HealthCheck.HealthCheckIDs.AlgorithmMissing));

            // UpdateAvailable stays false until update info is saved; Dispose clears that info
            // again for the next test.
            Assert.False(hint(HealthCheck.HealthCheckIDs.UpdateAvailable));
            BuddySettings.Instance.SaveUpdateInfo(new List<Tuple<Uri, bool>> { Tuple.Create(InstallerUrl, false) }, sha256(Installer));
            Assert.True(hint(HealthCheck.HealthCheckIDs.UpdateAvailable));
        }
    }
}
