using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using BuddyData.Algorithms;
using BuddyOperation;

using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;

namespace BuddyData.PKI
{
    /// <summary>
    /// The stored certificate signing requests (the CSR folder).
    /// </summary>
    sealed class CSRCollection : IEnumerable<CSR>
    {
        private readonly List<CSR> CSRs = new List<CSR>();

        private readonly object sync = new object();

        /// <summary>
        /// Built on first use of Instance, which reads the CSR folder. An exception in that
        /// constructor surfaces as a TypeInitializationException.
        /// </summary>
        static readonly CSRCollection csrcollection_instance = new CSRCollection();

        public static CSRCollection Instance
        {
            get { return csrcollection_instance; }
        }

        private CSRCollection()
        {
            foreach (string path in Directory.EnumerateFiles(UtilityFunctions.GetCSRPath(), "*.csr"))
            {
                // An unreadable request is logged and skipped, so the rest still load.
                try
                {
                    CSRs.Add(CSR.load(path));
                }
                catch (Exception e)
                {
                    Logging.AppLogError("Certificate signing request " + path + " cannot be read: " + e.Message);
                }
            }
        }

        public IEnumerator<CSR> GetEnumerator()
        {
            lock (sync)
            {
                // Enumerates a copy taken under the lock. A concurrent add or remove cannot
                // invalidate the enumeration, and the caller sees the requests as they were at the
                // call.
                return CSRs.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #region Template
        /// <summary>
        /// The CSR editor's form: a request with every subject field (dnQualifier last), SHA256, and the RSA and EC
        /// options; RSA is the default.
        /// </summary>
        /// <param name="withDNQ">true: the dnQualifier gets a fresh value (new or cloned request); false: it is
        /// left empty to be copied from the renewed certificate</param>
        /// <returns></returns>
        public Tuple<CSR, RSAAlgorithm, ECCAlgorithm, string> loadCSRTemplate(bool withDNQ)
        {
            // Created undated; generateCSR does not set the date either.
            CSR template = new CSR(false) { MessageDigest = AlgorithmDefinitions.MessageDigests.SHA256 };
            template.Attributes.SubjectNameFields = new List<SubjectNameField>
            {
                new SubjectNameField("CN", X509Name.CN, "Common Name", "string", true, @"^[\w .@-]{1,64}$", "Name of the certificate holder, e.g. a user or device name"),
                new SubjectNameField("O", X509Name.O, "Organization", "string", false, @"^.{1,64}$", null),
                new SubjectNameField("OU", X509Name.OU, "Organizational Unit", "string", false, @"^.{1,64}$", null),
                new SubjectNameField("L", X509Name.L, "Locality", "string", false, @"^.{1,128}$", null),
                new SubjectNameField("ST", X509Name.ST, "State or Province", "string", false, @"^.{1,128}$", null),
                new SubjectNameField("C", X509Name.C, "Country", "country", false, @"^[A-Z]{2}$", null),
                new SubjectNameField("E", X509Name.EmailAddress, "Email", "email", false, @"^[\x21-\x3F\x41-\x7E]+@[\x21-\x3F\x41-\x7E]+\.[A-Za-z]{2,}$", null),
                new SubjectNameField("dnQualifier", X509Name.DnQualifier, "DN Qualifier", "shortstring", false, @"^[A-Za-z0-9]{1,32}$", "Tells apart certificates with the same subject")
                {
                    Editable = false,
                    SubjectValue = withDNQ ? Guid.NewGuid().ToString("N") : string.Empty
                }
            };
            // The string names the key option preselected in the editor.
            return new Tuple<CSR, RSAAlgorithm, ECCAlgorithm, string>(template, new RSAAlgorithm(),
                new ECCAlgorithm(true) { Curve = AlgorithmDefinitions.ECCurveType.secp256r1 }, "RSA");
        }
        #endregion

        #region Generate, import, export, remove
        /// <summary>
        /// Generates the key pair and the PKCS#10 request, stores both (the key encrypted under the password) and
        /// adds the request to the collection.
        /// </summary>
        /// <param name="csr">subject, key algorithm, digest and file name as the editor set them</param>
        /// <param name="password"></param>
        public void generateCSR(CSR csr, string password)
        {
            IAsymmetricCipherKeyPairGenerator generator;
            // Any key algorithm other than ECCAlgorithm is treated as RSA.
            if (csr.KeyAlgorithm is ECCAlgorithm ecc)
            {
                generator = new ECKeyPairGenerator("EC");
                generator.Init(new ECKeyGenerationParameters(CertificateOperations.getCurveOid(ecc.Curve), CertificateOperations.Random));
            }
            else
            {
                generator = new RsaKeyPairGenerator();
                // Public exponent 65537, modulus length from the algorithm, and prime certainty
                // 100.
                generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), CertificateOperations.Random, csr.KeyAlgorithm.Length, 100));
            }
            AsymmetricCipherKeyPair keys = generator.GenerateKeyPair();
            // The signature name must be built the same way CSR.load builds it, or a stored
            // request's digest is not recognized when it is read back.
            Asn1SignatureFactory signer = new Asn1SignatureFactory(csr.MessageDigest + "with" + csr.KeyAlgorithm.SignatureName, keys.Private, CertificateOperations.Random);
            csr.Request = new Pkcs10CertificationRequest(signer, csr.Attributes.toX509Name(), keys.Public, null);
            // Files with the same Filename are overwritten. The request joins the collection only
            // after both files are written, so a failed write leaves it out.
            File.WriteAllText(csr.KeyPath, CertificateOperations.writeEncryptedKey(keys.Private, password));
            File.WriteAllText(csr.RequestPath, CertificateOperations.toPem(csr.Request));
            lock (sync)
            {
                CSRs.Add(csr);
            }
        }

        /// <summary>
        /// Reads a CA-issued certificate (PEM, possibly with its intermediates), finds the request with its public key,
        /// validates it and makes it a BuddyCertificate with the request's key under the password, attached to the
        /// trust-anchor tree; it is not added to the collection.
        /// </summary>
        /// <param name="pem_path"></param>
        /// <param name="password">the request's password</param>
        /// <returns></returns>
        public BuddyCertificate importCSRCertificate(string pem_path, string password)
        {
            List<X509Certificate> certs;
            try
            {
                certs = CertificateOperations.parseCertificates(File.ReadAllBytes(pem_path));
            }
            catch (Exception e)
            {
                // Any parse failure is reported as InvalidDataException, with the cause kept as
                // the inner exception.
                throw new InvalidDataException("The file holds no readable certificate.", e);
            }
            // Runs over a snapshot. The first request whose public key matches any certificate in
            // the file wins.
            foreach (CSR csr in this)
            {
                X509Certificate cert = certs.FirstOrDefault(c => c.GetPublicKey().Equals(csr.Request.GetPublicKey()));
                if (cert != null)
                {
                    AsymmetricKeyParameter key = CertificateOperations.readEncryptedKey(File.ReadAllText(csr.KeyPath), password);
                    // The file's remaining certificates are passed along as chain candidates.
                    return CertificateCollection.Instance.createCertificate(cert, key, certs.Where(c => c != cert).ToList(), password, false);
                }
            }
            throw new NoMatchingCSRException();
        }

        /// <summary>
        /// Copies a stored request (PEM) to a destination file.
        /// </summary>
        /// <param name="csr_file_name">file name with extension</param>
        /// <param name="destination_path"></param>
        /// <returns>false if it cannot be copied</returns>
        public bool exportCSR(string csr_file_name, string destination_path)
        {
            try
            {
                // An existing destination file is replaced. Failures are logged and reported as
                // false rather than thrown.
                File.Copy(Path.Combine(UtilityFunctions.GetCSRPath(), csr_file_name), destination_path, true);
                return true;
            }
            catch (Exception e)
            {
                Logging.AppLogError("Certificate signing request " + csr_file_name + " cannot be exported: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes a request with its private key.
        /// </summary>
        /// <param name="csr"></param>
        /// <returns></returns>
        public bool remove(CSR csr)
        {
            try
            {
                lock (sync)
                {
                    // A request not in the collection is left alone. It leaves the list before its
                    // files are deleted, so if a delete fails, the remaining files are loaded
                    // again the next time the collection is built.
                    if (!CSRs.Remove(csr))
                        return false;
                }
                File.Delete(csr.RequestPath);
                File.Delete(csr.KeyPath);
                return true;
            }
            catch (Exception e)
            {
                Logging.AppLogError("Certificate signing request " + csr?.Filename + " cannot be removed: " + e.Message);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// RTF of a request's subject, key, digest and date.
        /// </summary>
        /// <param name="csr"></param>
        /// <returns></returns>
        public string printInfoRtf(CSR csr)
        {
            StringBuilder sb = new StringBuilder(CertificateOperations.RtfHeader);
            sb.Append(@"\b Certificate Signing Request:\b0 \line ");
            foreach (SubjectNameField field in csr.Attributes.SubjectNameFields)
            {
                sb.Append(CertificateOperations.rtfRow(field.Name, field.SubjectValue));
            }
            sb.Append(CertificateOperations.rtfRow("Key", CertificateOperations.describeKey(csr.KeyAlgorithm)));
            sb.Append(CertificateOperations.rtfRow("Digest", csr.MessageDigest.ToString()));
            sb.Append(CertificateOperations.rtfRow("Generated", csr.GenerationDateUTC.ToString("yyyy-MM-dd HH:mm") + " UTC"));
            sb.Append("\\line}");
            return sb.ToString();
        }
    }
}
