using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;

using BuddyData.Algorithms;

using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace BuddyData.PKI
{
    /// <summary>
    /// An X.509 certificate of the trust-anchor tree: a trust anchor, an intermediate CA or (as BuddyCertificate)
    /// the user's own certificate.
    /// </summary>
    public class Certificate
    {
        internal readonly X509Certificate X509;

        internal Certificate(X509Certificate x509)
        {
            X509 = x509;
        }

        #region Properties
        /// <summary>
        /// Common name of the subject, made safe for file names (it names connection logs).
        /// </summary>
        public string DisplayName
        {
            get
            {
                IList common_names = X509.SubjectDN.GetValueList(X509Name.CN);
                // Without a common name the whole subject DN is used instead. Any character
                // invalid in a file name is then replaced, so a CN of "Ops/East" becomes
                // "Ops_East".
                string name = common_names.Count > 0 ? (string)common_names[0] : SubjectInfo;
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    name = name.Replace(c, '_');
                }
                return name;
            }
        }

        public string SubjectInfo
        {
            get { return X509.SubjectDN.ToString(); }
        }

        public CertificateOperations.CertificateStatuses Status
        {
            // The status message is discarded here; printInfoRtf uses it.
            get { return getStatus(out string message); }
        }

        public bool isCA
        {
            // BouncyCastle returns -1 when the certificate is not a CA. Otherwise it returns the
            // path length limit, so any value of 0 or more means CA.
            get { return X509.GetBasicConstraints() >= 0; }
        }

        /// <summary>
        /// The issuing certificate in the trust-anchor tree; null for a trust anchor and for a certificate whose chain is unknown.
        /// </summary>
        public Certificate Issuer { get; internal set; }

        /// <summary>
        /// Certificates issued by this one: intermediate CAs and the user's certificates.
        /// </summary>
        public ObservableCollection<Certificate> Children { get; } = new ObservableCollection<Certificate>();

        public KeyingAlgorithm KeyAlgorithm
        {
            get { return CertificateOperations.getKeyAlgorithm(X509.GetPublicKey()); }
        }

        public string LocalCertPEM
        {
            get { return CertificateOperations.toPem(X509); }
        }
        #endregion

        /// <summary>
        /// The trust anchor this certificate chains to (itself if it has no issuer).
        /// </summary>
        /// <returns></returns>
        public Certificate getTopOfChain()
        {
            Certificate top = this;
            // This terminates only if the Issuer links form no cycle.
            while (top.Issuer != null)
            {
                top = top.Issuer;
            }
            return top;
        }

        /// <summary>
        /// The base status depends on expiry alone; overrides may add further states.
        /// </summary>
        internal virtual CertificateOperations.CertificateStatuses getStatus(out string message)
        {
            return CertificateOperations.GetExpiryStatus(this, out message);
        }

        /// <summary>
        /// RTF of the certificate's attributes.
        /// </summary>
        /// <param name="certificate_info_append">true: appended to an open RTF document (no header)</param>
        /// <param name="leave_open">true: the document is not closed</param>
        /// <returns></returns>
        internal string printInfoRtf(bool certificate_info_append, bool leave_open)
        {
            StringBuilder sb = new StringBuilder(certificate_info_append ? @"\line " : CertificateOperations.RtfHeader);
            getStatus(out string status);
            sb.Append(@"\b Certificate Details:\b0 \line ");
            sb.Append(CertificateOperations.rtfRow("Subject", SubjectInfo));
            sb.Append(CertificateOperations.rtfRow("Issuer", X509.IssuerDN.ToString()));
            // The serial is shown in upper-case hex, so 255 is shown as "FF".
            sb.Append(CertificateOperations.rtfRow("Serial Number", X509.SerialNumber.ToString(16).ToUpperInvariant()));
            sb.Append(CertificateOperations.rtfRow("Valid From", X509.NotBefore.ToUniversalTime().ToString("yyyy-MM-dd HH:mm") + " UTC"));
            sb.Append(CertificateOperations.rtfRow("Valid Until", X509.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd HH:mm") + " UTC"));
            sb.Append(CertificateOperations.rtfRow("Key", CertificateOperations.describeKey(KeyAlgorithm)));
            sb.Append(CertificateOperations.rtfRow("Signature Algorithm", X509.SigAlgName));
            sb.Append(CertificateOperations.rtfRow("SHA1 Thumbprint", Thumbprint));
            sb.Append(CertificateOperations.rtfRow("Certificate Authority", isCA ? "Yes" : "No"));
            sb.Append(CertificateOperations.rtfRow("Status", status));
            if (!leave_open)
            {
                // This closes the group opened by RtfHeader. When appending, the brace closes the
                // caller's document instead.
                sb.Append("\\line}");
            }
            return sb.ToString();
        }

        internal string Thumbprint
        {
            get { return CertificateOperations.getThumbprint(X509); }
        }

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Certificates are equal when their encodings are.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // BouncyCastle compares the DER encodings, so two parsed copies of one certificate are
            // equal.
            return obj is Certificate other && X509.Equals(other.X509);
        }

        public override int GetHashCode()
        {
            // The hash comes from the same encoding, so equal certificates hash alike, as Distinct
            // and dictionaries require.
            return X509.GetHashCode();
        }
    }
}
