using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using BuddyData.Algorithms;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace BuddyData.PKI
{
    /// <summary>
    /// Certificate statuses and errors, and the BouncyCastle work shared by the certificate collections.
    /// </summary>
    public static class CertificateOperations
    {
        /// <summary>
        /// A certificate expiring within this time has the status Warn.
        /// </summary>
        private static readonly TimeSpan WarnBeforeExpiry = TimeSpan.FromDays(7);

        /// <summary>
        /// BouncyCastle names of the curves offered for EC keys (brainpool has no 521-bit curve: bp521r1 is brainpoolP512r1).
        /// </summary>
        private static readonly Dictionary<AlgorithmDefinitions.ECCurveType, string> CurveNames = new Dictionary<AlgorithmDefinitions.ECCurveType, string>
        {
            { AlgorithmDefinitions.ECCurveType.secp256r1, "secp256r1" },
            { AlgorithmDefinitions.ECCurveType.secp384r1, "secp384r1" },
            { AlgorithmDefinitions.ECCurveType.secp521r1, "secp521r1" },
            { AlgorithmDefinitions.ECCurveType.bp256r1, "brainpoolP256r1" },
            { AlgorithmDefinitions.ECCurveType.bp384r1, "brainpoolP384r1" },
            { AlgorithmDefinitions.ECCurveType.bp521r1, "brainpoolP512r1" },
        };

        internal static readonly SecureRandom Random = new SecureRandom();

        #region Statuses and errors
        /// <summary>
        /// GetExpiryStatus returns only OK, Warn and Expired.
        /// </summary>
        public enum CertificateStatuses
        {
            OK,
            Warn,
            Expired,
            Missing,
            NoTrustAnchor,
            PartiallyMigrated,
            NotApplicable
        }

        /// <summary>
        /// Errors found while loading the certificate store: LoadXML = the store could not be read and was recreated,
        /// ImportCert = a legacy certificate waits to be imported with its password.
        /// </summary>
        public enum CertificateErrors
        {
            LoadXML,
            ImportCert
        }

        /// <summary>
        /// Classifies a certificate by its expiry date: Expired, Warn (expires within a week) or OK.
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="expiry_text">text for the user</param>
        /// <returns></returns>
        public static CertificateStatuses GetExpiryStatus(Certificate cert, out string expiry_text)
        {
            // Compared and printed in UTC, so neither the status nor the text depends on the local
            // time zone.
            DateTime not_after = cert.X509.NotAfter.ToUniversalTime();
            string date = not_after.ToString("yyyy-MM-dd HH:mm") + " UTC";
            // Must come before the Warn test: a past date gives a negative remaining time, which
            // is also under a week and would report Warn.
            if (not_after < DateTime.UtcNow)
            {
                expiry_text = "The certificate " + cert.DisplayName + " expired on " + date + ".";
                return CertificateStatuses.Expired;
            }
            // Strictly less: exactly 7 days left is OK, 6 days 23 hours is Warn. An expiry at this
            // very moment is Warn, not Expired.
            if (not_after - DateTime.UtcNow < WarnBeforeExpiry)
            {
                expiry_text = "The certificate " + cert.DisplayName + " expires on " + date + ". Please renew it.";
                return CertificateStatuses.Warn;
            }
            expiry_text = "The certificate " + cert.DisplayName + " is valid until " + date + ".";
            return CertificateStatuses.OK;
        }

        /// <summary>
        /// Splits a distinguished name into (field name, value) pairs named as the CSR template names its fields.
        /// </summary>
        /// <param name="dn"></param>
        /// <returns></returns>
        public static List<KeyValuePair<string, string>> DecomposeDN(string dn)
        {
            // Pairs keep the order of the DN string. A repeated attribute, e.g. two OU, gives two
            // pairs.
            X509Name name = new X509Name(dn);
            IList oids = name.GetOidList();
            IList values = name.GetValueList();
            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < oids.Count; i++)
            {
                fields.Add(new KeyValuePair<string, string>(getFieldName((DerObjectIdentifier)oids[i]), (string)values[i]));
            }
            return fields;
        }

        /// <summary>
        /// Short name of a subject attribute ("CN", "O", ...; "dnQualifier" where BouncyCastle writes "DN").
        /// </summary>
        /// <param name="oid"></param>
        /// <returns></returns>
        internal static string getFieldName(DerObjectIdentifier oid)
        {
            if (oid.Equals(X509Name.DnQualifier))
                return "dnQualifier";
            // An attribute without a short name is named by its dotted OID.
            return (string)X509Name.DefaultSymbols[oid] ?? oid.Id;
        }
        #endregion

        #region Keys
        /// <summary>
        /// The keying algorithm (RSA key length or EC curve) of a public key; null if neither.
        /// </summary>
        /// <param name="public_key"></param>
        /// <returns></returns>
        internal static KeyingAlgorithm getKeyAlgorithm(AsymmetricKeyParameter public_key)
        {
            // The length is the modulus bit length, e.g. 2048 for a 2048-bit key.
            if (public_key is RsaKeyParameters rsa)
                return new RSAAlgorithm { Length = rsa.Modulus.BitLength };
            // PublicKeyParamSet is null when the key carries explicit curve parameters instead of
            // a named curve. Such keys, and named curves missing from CurveNames, give null.
            if (public_key is ECPublicKeyParameters ec && ec.PublicKeyParamSet != null)
            {
                foreach (KeyValuePair<AlgorithmDefinitions.ECCurveType, string> curve in CurveNames)
                {
                    if (ec.PublicKeyParamSet.Equals(ECNamedCurveTable.GetOid(curve.Value)))
                        return new ECCAlgorithm { Curve = curve.Key };
                }
            }
            return null;
        }

        /// <summary>
        /// Text of a keying algorithm, e.g. "RSA 2048" or "EC secp384r1".
        /// </summary>
        /// <param name="algorithm"></param>
        /// <returns></returns>
        internal static string describeKey(KeyingAlgorithm algorithm)
        {
            if (algorithm is ECCAlgorithm ecc)
                return "EC " + CurveNames[ecc.Curve];
            // Null gives "Unknown", as getKeyAlgorithm returns for unrecognised keys.
            return algorithm == null ? "Unknown" : algorithm.Name + " " + algorithm.Length;
        }

        /// <summary>
        /// OID of the named curve of an EC keying algorithm.
        /// </summary>
        /// <param name="curve"></param>
        /// <returns></returns>
        internal static DerObjectIdentifier getCurveOid(AlgorithmDefinitions.ECCurveType curve)
        {
            // A curve missing from CurveNames throws KeyNotFoundException.
            return ECNamedCurveTable.GetOid(CurveNames[curve]);
        }

        /// <summary>
        /// True if the private key belongs to the public key (a signature made with one verifies with the other).
        /// </summary>
        /// <param name="private_key"></param>
        /// <param name="public_key"></param>
        /// <returns></returns>
        internal static bool keyMatches(AsymmetricKeyParameter private_key, AsymmetricKeyParameter public_key)
        {
            // Any private key that is not RSA is taken as EC.
            string algorithm = private_key is RsaKeyParameters ? "SHA256withRSA" : "SHA256withECDSA";
            // Fresh random data on each call. Only whether the signature verifies matters, not the
            // content.
            byte[] data = new byte[32];
            Random.NextBytes(data);
            ISigner signer = SignerUtilities.GetSigner(algorithm);
            signer.Init(true, private_key);
            signer.BlockUpdate(data, 0, data.Length);
            byte[] signature = signer.GenerateSignature();
            ISigner verifier = SignerUtilities.GetSigner(algorithm);
            verifier.Init(false, public_key);
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(signature);
        }

        /// <summary>
        /// Reads a password-encrypted private key PEM; a wrong password throws CryptographicException.
        /// </summary>
        /// <param name="pem"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        internal static AsymmetricKeyParameter readEncryptedKey(string pem, string password)
        {
            try
            {
                // Every failure becomes the wrong-password exception, including a PEM whose object
                // is not a key, where the cast fails.
                return (AsymmetricKeyParameter)new PemReader(new StringReader(pem), new PasswordFinder(password)).ReadObject();
            }
            catch (Exception e)
            {
                throw new CryptographicException("The password does not decrypt the private key.", e);
            }
        }

        /// <summary>
        /// Private key PEM (PKCS#8) encrypted under the password.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        internal static string writeEncryptedKey(AsymmetricKeyParameter key, string password)
        {
            // A null password becomes empty, so the key is still encrypted, under the empty
            // password. This matches PasswordFinder, which reads such a key back.
            return toPem(new Pkcs8Generator(key, Pkcs8Generator.PbeSha1_3DES) { Password = (password ?? string.Empty).ToCharArray(), SecureRandom = Random });
        }

        private sealed class PasswordFinder : IPasswordFinder
        {
            private readonly string password;

            public PasswordFinder(string password)
            {
                // Null becomes empty, the same rule as writeEncryptedKey.
                this.password = password ?? string.Empty;
            }

            public char[] GetPassword()
            {
                // A new array on each call, so whatever the reader does with it leaves the stored
                // password intact.
                return password.ToCharArray();
            }
        }
        #endregion

        #region PKCS#12 and PEM
        /// <summary>
        /// Opens a PKCS#12 key store; a wrong password throws CryptographicException, an unreadable store PkcsException.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        internal static Pkcs12Store loadPkcs12(byte[] data, string password)
        {
            try
            {
                return new Pkcs12Store(new MemoryStream(data), (password ?? string.Empty).ToCharArray());
            }
            catch (IOException e) when (e.Message.Contains("MAC invalid"))
            {
                throw new CryptographicException("The password does not open the key store.", e);
            }
            catch (Exception e)
            {
                throw new PkcsException("The key store cannot be read: " + e.Message, e);
            }
        }

        /// <summary>
        /// The key store encoded under the password.
        /// </summary>
        /// <param name="store"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        internal static byte[] savePkcs12(Pkcs12Store store, string password)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                store.Save(stream, (password ?? string.Empty).ToCharArray(), Random);
                // ToArray copies the bytes, so the stream can be disposed.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A key store holding the private key with its certificate chain.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="chain">the key's certificate first</param>
        /// <param name="alias"></param>
        /// <returns></returns>
        internal static Pkcs12Store createPkcs12(AsymmetricKeyParameter key, IEnumerable<X509Certificate> chain, string alias)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            // The first certificate of the chain must be the one holding the key's public key. The
            // rest follow in issuer order.
            store.SetKeyEntry(alias, new AsymmetricKeyEntry(key), chain.Select(c => new X509CertificateEntry(c)).ToArray());
            return store;
        }

        /// <summary>
        /// Alias of the (first) private key in a key store; null if none.
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        internal static string getKeyAlias(Pkcs12Store store)
        {
            // "First" follows the store's alias enumeration order. FirstOrDefault gives null when
            // no alias is a key entry.
            return store.Aliases.Cast<string>().FirstOrDefault(store.IsKeyEntry);
        }

        /// <summary>
        /// PEM text of a certificate, request or key.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        internal static string toPem(object obj)
        {
            StringWriter text = new StringWriter();
            PemWriter writer = new PemWriter(text);
            writer.WriteObject(obj);
            // Flushed so that all written text has reached the StringWriter before it is read.
            writer.Writer.Flush();
            return text.ToString();
        }

        /// <summary>
        /// The certificates of a PEM or DER text.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        internal static List<X509Certificate> parseCertificates(byte[] data)
        {
            // Several PEM blocks in one text give several certificates, in text order.
            return new X509CertificateParser().ReadCertificates(data).Cast<X509Certificate>().ToList();
        }

        internal static X509Certificate parseCertificate(string pem)
        {
            // Only the first certificate of the text is read.
            return new X509CertificateParser().ReadCertificate(System.Text.Encoding.ASCII.GetBytes(pem));
        }

        /// <summary>
        /// Upper-case hex SHA-1 of the certificate's encoding.
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        internal static string getThumbprint(X509Certificate cert)
        {
            // 20 digest bytes give 40 hex characters. TrustAnchorCollection uses this as the file
            // name of an anchor.
            return Hex.ToHexString(DigestUtilities.CalculateDigest("SHA1", cert.GetEncoded())).ToUpperInvariant();
        }
        #endregion

        #region Checks
        /// <summary>
        /// A client certificate must allow TLS client authentication (extended key usage) and, where it limits
        /// key usage, digital signatures; throws CertificateAttributeException naming what is missing.
        /// </summary>
        /// <param name="cert"></param>
        internal static void checkAttributes(X509Certificate cert)
        {
            List<string> missing = new List<string>();
            IList extended_key_usage = cert.GetExtendedKeyUsage();
            // A certificate without an extended key usage extension fails this check too.
            if (extended_key_usage == null || !extended_key_usage.Contains(KeyPurposeID.IdKPClientAuth.Id))
                missing.Add("Extended Key Usage: Client Authentication (" + KeyPurposeID.IdKPClientAuth.Id + ")");
            bool[] key_usage = cert.GetKeyUsage();
            // Null means the certificate has no key usage extension and so no restriction. Bit 0
            // is digitalSignature.
            if (key_usage != null && !key_usage[0])
                missing.Add("Key Usage: Digital Signature");
            // All failures are collected first, so one exception lists every missing attribute.
            if (missing.Count > 0)
                throw new CertificateAttributeException(string.Join(", ", missing));
        }
        #endregion

        #region RTF
        /// <summary>
        /// Colour 1 is black, 2 red, 3 olive. \fs18 is 9 pt (half-points). The outer group is left
        /// open, so the document built on it must end with a closing brace.
        /// </summary>
        internal const string RtfHeader = @"{\rtf1\ansi{\colortbl;\red0\green0\blue0;\red255\green0\blue0;\red128\green128\blue0;}\fs18\cf1";

        /// <summary>
        /// Escapes RTF control characters of a value.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static string rtfEscape(string text)
        {
            // Backslashes first: otherwise the backslashes added before braces would be doubled
            // again. Null gives an empty string.
            return (text ?? string.Empty).Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
        }

        /// <summary>
        /// One "name tab value" line of the RTF printers.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        internal static string rtfRow(string name, string value)
        {
            // The name is padded with spaces to 34 characters, e.g. "CN" plus 32 spaces. Only the
            // value is escaped.
            return string.Format("{0,-34}\\tab {1}\\line ", name, rtfEscape(value));
        }
        #endregion
    }
}
