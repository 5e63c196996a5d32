using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BuddyData;
using BuddyData.Algorithms;
using BuddyData.PKI;
using BuddyOperation;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Pkix;
using Xunit;

namespace IPGraniteBuddy.Tests
{
    /// <summary>
    /// The certificate layer as the certificate dialog, the CSR editor, the profile editor and ServiceComms use it.
    /// </summary>
    [Collection("Client data")]
    public class PkiTests
    {
        private static Certificate importAnchor(TestCA ca)
        {
            Assert.Equal(0, TrustAnchorCollection.Instance.importTrustAnchor(TestCA.WriteFile(ca.Cert.SubjectDN + ".pem", TestCA.Pem(ca.Cert)), out Certificate anchor));
            return anchor;
        }

        /// <summary>The key PEM bc_unlock leaves for the service, read as the service reads it.</summary>
        private static AsymmetricCipherKeyPair unlockedKey(BuddyCertificate cert, string password)
        {
            CertificateCollection.Instance.bc_unlock(password, cert);
            return (AsymmetricCipherKeyPair)new PemReader(new StringReader(cert.LocalKeyPEM)).ReadObject();
        }

        private static BuddyCertificate importPfx(TestCA ca, string subject, string password)
        {
            AsymmetricCipherKeyPair keys = TestCA.EcKeys();
            string pfx = TestCA.WritePfx(Guid.NewGuid() + ".pfx", keys.Private, password, ca.Issue(keys.Public, subject), ca.Cert);
            return CertificateCollection.Instance.importCentralisedCertificate(pfx, password, false);
        }

        [Fact]
        public void CsrAnsweredByTheCaBecomesACertificateWhoseProfileGivesAToken()
        {
            TestCA root = new TestCA("CSR Root");
            TestCA intermediate = new TestCA("CSR Issuing CA", root);
            Certificate anchor = importAnchor(root);

            // CSR editor: the template filled in, then generated with a password
            var template = CSRCollection.Instance.loadCSRTemplate(true);
            template.Item1.Attributes.SubjectNameFields.Single(f => f.Name == "CN").SubjectValue = "Laptop 7";
            template.Item1.Attributes.SubjectNameFields.Single(f => f.Name == "C").SubjectValue = "NO";
            template.Item1.Attributes.SubjectNameFields.ForEach(f => f.checkValidity());
            Assert.DoesNotContain(template.Item1.Attributes.SubjectNameFields, f => f.ValidityFlag == SubjectNameField.ValidityFlags.Invalid || f.ValidityFlag == SubjectNameField.ValidityFlags.RequiredEmpty);
            CSR csr = new CSR(true) { Filename = "Laptop7_" + Guid.NewGuid().ToString("N") };
            csr.Attributes.SubjectNameFields = template.Item1.Attributes.SubjectNameFields.Where(f => !string.IsNullOrEmpty(f.SubjectValue)).ToList();
            csr.MessageDigest = AlgorithmDefinitions.MessageDigests.SHA384;
            csr.KeyAlgorithm = new ECCAlgorithm { Curve = AlgorithmDefinitions.ECCurveType.secp384r1 };
            CSRCollection.Instance.generateCSR(csr, "csr password");

            // Exported, signed by the CA, answered with the certificate and its intermediate
            string request_path = Path.Combine(TestData.Folder, "request.csr");
            Assert.True(CSRCollection.Instance.exportCSR(csr.Filename + ".csr", request_path));
            Pkcs10CertificationRequest request = (Pkcs10CertificationRequest)new PemReader(new StringReader(File.ReadAllText(request_path))).ReadObject();
            Assert.True(request.Verify());
            Assert.Equal(csr.Attributes.getDNString(), request.GetCertificationRequestInfo().Subject.ToString());
            string answer = TestCA.WriteFile("answer.pem", TestCA.Pem(intermediate.Issue(request.GetPublicKey(), request.GetCertificationRequestInfo().Subject.ToString()), intermediate.Cert));
            Assert.Throws<CryptographicException>(() => CSRCollection.Instance.importCSRCertificate(answer, "wrong"));
            BuddyCertificate cert = CSRCollection.Instance.importCSRCertificate(answer, "csr password");

            Assert.False(CertificateCollection.Instance.contains(cert, out BuddyCertificate existing));
            Assert.False(CertificateCollection.Instance.isRenewedCertificate(cert, out Certificate renewed));
            CertificateCollection.Instance.add(cert);
            Assert.Equal("Laptop 7", cert.DisplayName);
            Assert.Equal(AlgorithmDefinitions.ECCurveType.secp384r1, ((ECCAlgorithm)cert.KeyAlgorithm).Curve);
            Assert.Equal(CertificateOperations.CertificateStatuses.OK, CertificateCollection.Instance.getStatus(cert, out string status));
            Assert.Same(anchor, cert.getTopOfChain());
            Assert.Equal(intermediate.Cert.SubjectDN.ToString(), cert.Issuer.SubjectInfo);
            Assert.Contains(cert, cert.Issuer.Children);

            // Profile editor: a profile on the certificate, then a token as the main window gets it
            Profile profile = new Profile() { Name = "Office" };
            profile.Devices.Add(new Device("Unknown"));
            profile.Devices[0].Connections.Add(new Connection() { GatewayAddress = "vpn.example.com" });
            CertificateCollection.Instance.addProfileToCert(cert, profile);
            CertificateCollection.Instance.saveToJSON();
            ConnectionToken token = IPGSystemCollection.Instance.getConnectionToken(string.Empty, cert.CertID, profile.ProfileID);
            Assert.True(token.isComplete());
            Assert.Single(new HashSet<ConnectionToken> { token, IPGSystemCollection.Instance.getConnectionToken(string.Empty, cert.CertID, profile.ProfileID) });
            Assert.Same(cert, token.Certificate);
            Assert.Equal(Path.Combine(UtilityFunctions.GetAlgorithmsPath(), cert.CertID, ""), cert.getAlgorithmCollectionPath(token.System.ID));
            Assert.Throws<ConnectionTokenException>(() => CertificateCollection.Instance.getConnectionToken(cert.CertID, Guid.NewGuid().ToString()));
            Assert.IsType<ECPrivateKeyParameters>(unlockedKey(cert, "csr password").Private);

            // Restart: the store read back from disk holds the certificate, its chain, profile and key
            CertificateCollection reloaded = (CertificateCollection)Activator.CreateInstance(typeof(CertificateCollection), true);
            ConnectionToken reloaded_token = reloaded.getConnectionToken(cert.CertID, profile.ProfileID);
            Assert.Equal("Office", reloaded_token.Profile.Name);
            Assert.Equal(cert, reloaded_token.Certificate);
            Assert.Same(cert.Issuer, reloaded_token.Certificate.Issuer);
            TrustAnchorCollection.Instance.removeEEFromChain(reloaded_token.Certificate);
            reloaded.bc_unlock("csr password", reloaded_token.Certificate);
            Assert.Equal(cert.LocalKeyPEM, reloaded_token.Certificate.LocalKeyPEM);
        }

        [Fact]
        public void Pkcs12ImportTakesTheRightPasswordAndTheKeyUnlocksUnderTheChangedOne()
        {
            TestCA root = new TestCA("Pfx Root");
            importAnchor(root);
            AsymmetricCipherKeyPair keys = TestCA.RsaKeys();
            string pfx = TestCA.WritePfx("rsa.pfx", keys.Private, "import", root.Issue(keys.Public, "CN=Phone,O=Norrivan"), root.Cert);

            Assert.Throws<CryptographicException>(() => CertificateCollection.Instance.importCentralisedCertificate(pfx, "wrong", false));
            BuddyCertificate cert = CertificateCollection.Instance.importCentralisedCertificate(pfx, "import", false);
            CertificateCollection.Instance.add(cert);

            Assert.False(CertificateCollection.Instance.changePassword("wrong", "new", cert));
            Assert.True(CertificateCollection.Instance.changePassword("import", "new", cert));
            Assert.Throws<CryptographicException>(() => CertificateCollection.Instance.bc_unlock("import", cert));
            AsymmetricCipherKeyPair unlocked = unlockedKey(cert, "new");
            Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", cert.LocalKeyPEM);
            Assert.Equal(keys.Public, unlocked.Public);
            Assert.Contains("<Modulus>", cert.LocalKeyXML);

            CertificateCollection.Instance.clearAllCertificateData();
            Assert.Null(cert.LocalKeyPEM);
        }

        [Fact]
        public void TrustAnchorImportAnswersDuplicateExpiredAndInvalid()
        {
            TestCA root = new TestCA("Anchor Root");
            importAnchor(root);
            Assert.Equal(1, TrustAnchorCollection.Instance.importTrustAnchor(TestCA.WriteFile("again.pem", TestCA.Pem(root.Cert)), out Certificate anchor));
            Assert.Equal(2, TrustAnchorCollection.Instance.importTrustAnchor(TestCA.WriteFile("expired.pem", TestCA.Pem(new TestCA("Old Root", null, -1).Cert)), out anchor));
            Assert.Equal(-1, TrustAnchorCollection.Instance.importTrustAnchor(TestCA.WriteFile("invalid.pem", "not a certificate"), out anchor));
        }

        [Fact]
        public void ImportRefusesExpiredUnchainedAndNonClientCertificates()
        {
            TestCA root = new TestCA("Refusing Root");
            importAnchor(root);
            AsymmetricCipherKeyPair keys = TestCA.EcKeys();

            string expired = TestCA.WritePfx("expired.pfx", keys.Private, "pw", root.Issue(keys.Public, "CN=Expired", -1));
            Assert.Throws<CertificateExpiredException>(() => CertificateCollection.Instance.importCentralisedCertificate(expired, "pw", false));
            string unchained = TestCA.WritePfx("unchained.pfx", keys.Private, "pw", new TestCA("Unknown Root").Issue(keys.Public, "CN=Unchained"));
            Assert.Throws<PkixCertPathBuilderException>(() => CertificateCollection.Instance.importCentralisedCertificate(unchained, "pw", false));
            string server = TestCA.WritePfx("server.pfx", keys.Private, "pw", root.Issue(keys.Public, "CN=Server", 365, false));
            Assert.Contains("1.3.6.1.5.5.7.3.2", Assert.Throws<CertificateAttributeException>(() => CertificateCollection.Instance.importCentralisedCertificate(server, "pw", false)).Message);
            string wrong_key = TestCA.WritePfx("wrongkey.pfx", TestCA.EcKeys().Private, "pw", root.Issue(keys.Public, "CN=Wrong Key"));
            Assert.Throws<InvalidDataException>(() => CertificateCollection.Instance.importCentralisedCertificate(wrong_key, "pw", false));
            string rsa_key = TestCA.WritePfx("rsakey.pfx", TestCA.RsaKeys().Private, "pw", root.Issue(keys.Public, "CN=RSA Key"));
            Assert.Throws<AlgSignTypeMismatch>(() => CertificateCollection.Instance.importCentralisedCertificate(rsa_key, "pw", false));
        }

        [Fact]
        public void RenewedCertificateReplacesTheOldKeepingItsIdAndProfiles()
        {
            TestCA root = new TestCA("Renewing Root");
            importAnchor(root);
            // Issued in another order than the CSR template's, in which the renewal comes back
            BuddyCertificate old_cert = importPfx(root, "C=NO,O=Granite,CN=Tablet,DN=1a2b", "old");
            CertificateCollection.Instance.add(old_cert);
            Profile profile = new Profile() { Name = "Home" };
            CertificateCollection.Instance.addProfileToCert(old_cert, profile);

            BuddyCertificate new_cert = importPfx(root, "CN=Tablet,O=Granite,C=NO,DN=1a2b", "renewal");
            Assert.False(CertificateCollection.Instance.contains(new_cert, out BuddyCertificate existing));
            Assert.False(CertificateCollection.Instance.isRenewedCertificate(importPfx(root, "CN=Tablet,O=Granite,C=NO,DN=9z9z", "clone"), out Certificate cloned));
            Assert.True(CertificateCollection.Instance.isRenewedCertificate(new_cert, out Certificate renewed));
            Assert.Same(old_cert, renewed);
            Assert.True(CertificateCollection.Instance.replace(new_cert, old_cert));

            Assert.Same(new_cert, CertificateCollection.Instance.getConnectionToken(old_cert.CertID, profile.ProfileID).Certificate);
            Assert.DoesNotContain(CertificateCollection.Instance, c => ReferenceEquals(c, old_cert));
            Assert.DoesNotContain(old_cert, new_cert.Issuer.Children);
            unlockedKey(new_cert, "renewal");
        }

        [Fact]
        public void LegacyCertificateIsMigratedThenChainedToItsRootCa()
        {
            TestCA root = new TestCA("Legacy Root");
            TestCA intermediate = new TestCA("Legacy Issuing CA", root);
            AsymmetricCipherKeyPair keys = TestCA.EcKeys();
            File.Copy(TestCA.WritePfx("legacy.pfx", keys.Private, "legacy", intermediate.Issue(keys.Public, "CN=Old Laptop"), intermediate.Cert, root.Cert),
                UtilityFunctions.GetOldCertificatePath(), true);

            CertificateCollection.Instance.importOldCert("legacy");
            Assert.False(File.Exists(UtilityFunctions.GetOldCertificatePath()));
            BuddyCertificate cert = CertificateCollection.Instance.Single(c => c.DisplayName == "Old Laptop");
            Assert.True(cert.Migrated);
            Assert.Equal(CertificateOperations.CertificateStatuses.PartiallyMigrated, cert.Status);

            Assert.Throws<CryptographicException>(() => CertificateCollection.Instance.completeCertificateMigration(cert, "wrong", out bool success));
            Assert.True(CertificateCollection.Instance.completeCertificateMigration(cert, "legacy", out bool chained));
            Assert.True(chained);
            Assert.Equal(CertificateOperations.CertificateStatuses.OK, cert.Status);
            Assert.Contains(cert.getTopOfChain(), TrustAnchorCollection.Instance);
            Assert.Equal(root.Cert.SubjectDN.ToString(), cert.getTopOfChain().SubjectInfo);
        }
    }
}
