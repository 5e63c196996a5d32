using System;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace IPGraniteBuddy.Tests
{
    /// <summary>
    /// Test CAs, their certificates and the files a user would import (PEM, PKCS#12).
    /// </summary>
    internal sealed class TestCA
    {
        private static readonly SecureRandom random = new SecureRandom();
        /// <summary>
        /// The serial is seeded from the clock and increments per certificate, so serials differ
        /// within and across runs.
        /// </summary>
        private static long serial = DateTime.UtcNow.Ticks;

        public readonly AsymmetricCipherKeyPair Keys = EcKeys();
        public readonly X509Certificate Cert;

        /// <summary>A root CA (issuer null) or an intermediate CA.</summary>
        public TestCA(string name, TestCA issuer = null, int days = 365)
        {
            // A root signs itself: Cert is still null here, so issue must take the self_key path,
            // which never reads Cert.SubjectDN. An intermediate is signed by its issuer's key.
            Cert = (issuer ?? this).issue(Keys.Public, "CN=" + name, days, true, false, issuer == null ? Keys.Private : null);
        }

        /// <summary>A client certificate (TLS client authentication unless client_auth is false).</summary>
        public X509Certificate Issue(AsymmetricKeyParameter public_key, string subject, int days = 365, bool client_auth = true)
        {
            return issue(public_key, subject, days, false, client_auth, null);
        }

        /// <summary>Valid for the given days from now - 1 day, or (days negative) expired days ago.</summary>
        private X509Certificate issue(AsymmetricKeyParameter public_key, string subject, int days, bool ca, bool client_auth, AsymmetricKeyParameter self_key)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(++serial));
            // A self-signed certificate has its subject as issuer.
            generator.SetIssuerDN(self_key != null ? new X509Name(subject) : Cert.SubjectDN);
            generator.SetSubjectDN(new X509Name(subject));
            // A valid certificate starts a day back, absorbing clock skew; an expired one, for
            // example days = -5, runs from 35 days ago to 5 days ago.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(days < 0 ? days - 30 : -1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(days));
            generator.SetPublicKey(public_key);
            // Marked critical, with the CA flag set only for CAs.
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
            if (ca)
                generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
            if (client_auth)
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPClientAuth));
            // A root is signed with its own new key; any other certificate with this CA's key.
            return generator.Generate(new Asn1SignatureFactory("SHA256withECDSA", self_key ?? Keys.Private, random));
        }

        public static AsymmetricCipherKeyPair EcKeys()
        {
            ECKeyPairGenerator generator = new ECKeyPairGenerator("EC");
            // Each key pair is on the P-256 curve.
            generator.Init(new ECKeyGenerationParameters(ECNamedCurveTable.GetOid("secp256r1"), random));
            return generator.GenerateKeyPair();
        }

        public static AsymmetricCipherKeyPair RsaKeys()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// Each object becomes its own PEM block, in the order given.
        /// </summary>
        public static string Pem(params object[] objects)
        {
            StringWriter text = new StringWriter();
            PemWriter writer = new PemWriter(text);
            foreach (object o in objects)
                writer.WriteObject(o);
            return text.ToString();
        }

        /// <summary>Writes a file of the test data folder and returns its path.</summary>
        public static string WriteFile(string name, string text)
        {
            Directory.CreateDirectory(TestData.Folder);
            string path = Path.Combine(TestData.Folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>A PKCS#12 file with the key and its certificate chain.</summary>
        public static string WritePfx(string name, AsymmetricKeyParameter key, string password, params X509Certificate[] chain)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            // The chain is leaf first, then its CA, stored under the alias "client".
            store.SetKeyEntry("client", new AsymmetricKeyEntry(key), chain.Select(c => new X509CertificateEntry(c)).ToArray());
            Directory.CreateDirectory(TestData.Folder);
            string path = Path.Combine(TestData.Folder, name);
            using (FileStream file = File.Create(path))
                store.Save(file, password.ToCharArray(), random);
            return path;
        }
    }
}
