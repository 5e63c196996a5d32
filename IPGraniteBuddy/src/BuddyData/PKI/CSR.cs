using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using BuddyData.Algorithms;
using BuddyOperation;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace BuddyData.PKI
{
    /// <summary>
    /// A certificate signing request: "Filename.csr" (PKCS#10 PEM) and its private key "Filename.key"
    /// (PKCS#8 PEM encrypted under the user's password) in the CSR folder.
    /// </summary>
    public class CSR
    {
        /// <summary>
        /// Creates a request with an empty subject.
        /// </summary>
        /// <param name="new_request">true: a request about to be generated, dated now</param>
        public CSR(bool new_request)
        {
            // Loaded requests pass false and take their date from the file instead.
            if (new_request)
                GenerationDateUTC = DateTime.UtcNow;
        }

        #region Properties
        /// <summary>
        /// File name without extension.
        /// </summary>
        public string Filename { get; set; } = string.Empty;

        public CSRAttributes Attributes { get; } = new CSRAttributes();

        public AlgorithmDefinitions.MessageDigests MessageDigest { get; set; }

        public KeyingAlgorithm KeyAlgorithm { get; set; }

        public DateTime GenerationDateUTC { get; set; }

        /// <summary>
        /// The PKCS#10 request once generated.
        /// </summary>
        internal Pkcs10CertificationRequest Request;

        internal string RequestPath
        {
            get { return Path.Combine(UtilityFunctions.GetCSRPath(), Filename + ".csr"); }
        }

        internal string KeyPath
        {
            get { return Path.Combine(UtilityFunctions.GetCSRPath(), Filename + ".key"); }
        }
        #endregion

        /// <summary>
        /// Reads a stored request: subject, key algorithm and digest from the request, date from the file.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        internal static CSR load(string path)
        {
            CSR csr = new CSR(false)
            {
                Filename = Path.GetFileNameWithoutExtension(path),
                GenerationDateUTC = File.GetLastWriteTimeUtc(path)
            };
            using (StreamReader reader = File.OpenText(path))
            {
                // A PEM holding anything other than a request fails this cast. An empty file
                // yields null and fails on the next line. CSRCollection logs either case and skips
                // the file.
                csr.Request = (Pkcs10CertificationRequest)new PemReader(reader).ReadObject();
            }
            csr.KeyAlgorithm = CertificateOperations.getKeyAlgorithm(csr.Request.GetPublicKey());
            // Each digest is tried by building a name such as "SHA256with" plus the key's
            // signature name, the same way generateCSR builds it. If nothing matches,
            // MessageDigest keeps its default value. If several match, the last one wins.
            foreach (AlgorithmDefinitions.MessageDigests digest in Enum.GetValues(typeof(AlgorithmDefinitions.MessageDigests)))
            {
                if (SignerUtilities.GetObjectIdentifier(digest + "with" + csr.KeyAlgorithm.SignatureName).Equals(csr.Request.SignatureAlgorithm.Algorithm))
                    csr.MessageDigest = digest;
            }
            X509Name subject = csr.Request.GetCertificationRequestInfo().Subject;
            // Values and OIDs are parallel lists in subject order; index i of one belongs to index
            // i of the other.
            List<string> values = subject.GetValueList().Cast<string>().ToList();
            List<DerObjectIdentifier> oids = subject.GetOidList().Cast<DerObjectIdentifier>().ToList();
            for (int i = 0; i < oids.Count; i++)
            {
                string name = CertificateOperations.getFieldName(oids[i]);
                // Loaded fields are optional and accept any value. The field name doubles as the
                // label.
                csr.Attributes.SubjectNameFields.Add(new SubjectNameField(name, oids[i], name, "string", false, ".*", null) { SubjectValue = values[i] });
            }
            return csr;
        }
    }

    /// <summary>
    /// The subject of a certificate signing request.
    /// </summary>
    public class CSRAttributes
    {
        public List<SubjectNameField> SubjectNameFields { get; set; } = new List<SubjectNameField>();

        /// <summary>
        /// The subject of the filled-in fields, in field order.
        /// </summary>
        /// <returns></returns>
        internal X509Name toX509Name()
        {
            // Empty fields are left out, so no empty name parts appear in the subject. The list
            // order becomes the order of the distinguished name.
            List<SubjectNameField> filled_in = SubjectNameFields.Where(f => !string.IsNullOrEmpty(f.SubjectValue)).ToList();
            return new X509Name(filled_in.Select(f => f.oid).ToList(), filled_in.Select(f => f.SubjectValue).ToList());
        }

        /// <summary>
        /// The subject as a distinguished name, e.g. "CN=...,O=...,C=...".
        /// </summary>
        /// <returns></returns>
        public string getDNString()
        {
            return toX509Name().ToString();
        }
    }
}
