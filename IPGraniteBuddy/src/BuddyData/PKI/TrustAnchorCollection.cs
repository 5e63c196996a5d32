using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using BuddyOperation;

using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace BuddyData.PKI
{
    /// <summary>
    /// The imported trust anchors ("SHA1.crt" PEM files in the trust anchors folder), each the root of a tree of
    /// intermediate CAs and the user's certificates.
    /// </summary>
    sealed class TrustAnchorCollection : IEnumerable<Certificate>
    {
        private readonly List<Certificate> TrustAnchors = new List<Certificate>();

        /// <summary>
        /// Built on first use of Instance. An exception while listing the folder is not caught and
        /// surfaces from that first use.
        /// </summary>
        static readonly TrustAnchorCollection trustanchorcollection_instance = new TrustAnchorCollection();

        public static TrustAnchorCollection Instance
        {
            get { return trustanchorcollection_instance; }
        }

        /// <summary>
        /// Loads the trust anchors; the user's certificates are attached by CertificateCollection as it loads them.
        /// </summary>
        private TrustAnchorCollection()
        {
            foreach (string path in Directory.EnumerateFiles(UtilityFunctions.GetTrustAnchorsPath(), "*.crt"))
            {
                try
                {
                    // An unreadable file is logged and skipped, so the remaining anchors still
                    // load.
                    TrustAnchors.Add(new Certificate(CertificateOperations.parseCertificate(File.ReadAllText(path))));
                }
                catch (Exception e)
                {
                    Logging.AppLogError("Trust anchor " + path + " cannot be read: " + e.Message);
                }
            }
        }

        public IEnumerator<Certificate> GetEnumerator()
        {
            // Enumerates a snapshot, so anchors can be imported or removed while callers iterate.
            return TrustAnchors.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private string getPath(Certificate anchor)
        {
            // Named by thumbprint, so each distinct certificate has one file, and writing it again
            // overwrites that file.
            return Path.Combine(UtilityFunctions.GetTrustAnchorsPath(), anchor.Thumbprint + ".crt");
        }

        #region Import and remove
        /// <summary>
        /// Imports a trust anchor from a PEM (or DER) certificate file.
        /// </summary>
        /// <param name="pem_path"></param>
        /// <param name="new_cert">the imported trust anchor (results 0 and 3)</param>
        /// <returns>0 imported; 1 already imported; 2 expired; 3 replaced the trust anchor of the same subject;
        /// 4 not replaced: the trust anchor of the same subject has another key and certificates under it; -1 invalid file</returns>
        public int importTrustAnchor(string pem_path, out Certificate new_cert)
        {
            new_cert = null;
            try
            {
                // Only the first certificate of the file is imported. A file with none throws and
                // gives -1.
                Certificate anchor = new Certificate(CertificateOperations.parseCertificates(File.ReadAllBytes(pem_path)).First());
                // Checked before expiry, so an expired anchor that is already imported gives 1,
                // not 2.
                if (TrustAnchors.Contains(anchor))
                    return 1;
                if (CertificateOperations.GetExpiryStatus(anchor, out string expiry) == CertificateOperations.CertificateStatuses.Expired)
                    return 2;
                Certificate old_anchor = TrustAnchors.FirstOrDefault(a => a.X509.SubjectDN.Equivalent(anchor.X509.SubjectDN));
                if (old_anchor != null)
                {
                    // Replacing is allowed when nothing hangs under the old anchor, or when the
                    // new one has the same key, so the signatures below still verify.
                    if (old_anchor.Children.Count > 0 && !old_anchor.X509.GetPublicKey().Equals(anchor.X509.GetPublicKey()))
                        return 4;
                    // Detaches the certificates under the old anchor. The loop below attaches them
                    // again.
                    remove(old_anchor);
                }
                File.WriteAllText(getPath(anchor), anchor.LocalCertPEM);
                TrustAnchors.Add(anchor);
                new_cert = anchor;
                foreach (BuddyCertificate cert in CertificateCollection.Instance)
                {
                    // Only certificates without an issuer are tried, so those already under
                    // another anchor stay where they are.
                    if (cert.Issuer == null)
                        attach(cert);
                }
                return old_anchor == null ? 0 : 3;
            }
            catch (Exception e)
            {
                Logging.AppLogError("Trust anchor " + pem_path + " cannot be imported: " + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Removes a trust anchor; the certificates under it lose their chain.
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public bool remove(Certificate cert)
        {
            if (cert == null || !TrustAnchors.Contains(cert))
                return false;
            try
            {
                foreach (BuddyCertificate buddy_cert in CertificateCollection.Instance)
                {
                    // User certificates for which getTopOfChain is this anchor are detached before
                    // it goes.
                    if (buddy_cert.getTopOfChain().Equals(cert))
                        removeEEFromChain(buddy_cert);
                }
                File.Delete(getPath(cert));
                // Removed from the list only after the file is deleted. If deleting throws, the
                // anchor stays listed and false is returned.
                TrustAnchors.Remove(cert);
                return true;
            }
            catch (Exception e)
            {
                Logging.AppLogError("Trust anchor " + cert.SubjectInfo + " cannot be removed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds a trust anchor unless it is already imported; returns the stored one.
        /// </summary>
        /// <param name="x509"></param>
        /// <returns></returns>
        internal Certificate add(X509Certificate x509)
        {
            Certificate anchor = new Certificate(x509);
            // Returns the stored instance, so tree links point to one object per anchor. Unlike
            // importTrustAnchor, there is no expiry or subject check.
            Certificate existing = TrustAnchors.FirstOrDefault(a => a.Equals(anchor));
            if (existing != null)
                return existing;
            File.WriteAllText(getPath(anchor), anchor.LocalCertPEM);
            TrustAnchors.Add(anchor);
            return anchor;
        }
        #endregion

        #region Chains
        /// <summary>
        /// Builds and validates the certification path from a certificate to an imported trust anchor.
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="others">other certificates that came with it (intermediates)</param>
        /// <returns>the intermediate CAs of the path, the certificate's issuer first</returns>
        internal List<X509Certificate> buildPath(X509Certificate cert, IEnumerable<X509Certificate> others)
        {
            // Fails with a clear message rather than a builder error about an empty anchor set.
            if (TrustAnchors.Count == 0)
                throw new PkixCertPathBuilderException("No trust anchor is imported.");
            ISet anchors = new HashSet();
            foreach (Certificate anchor in TrustAnchors)
            {
                anchors.Add(new TrustAnchor(anchor.X509, null));
            }
            PkixBuilderParameters parameters = new PkixBuilderParameters(anchors, new X509CertStoreSelector { Certificate = cert });
            // No CRL or OCSP checking is done.
            parameters.IsRevocationEnabled = false;
            parameters.AddCertPathChecker(new ExtendedKeyUsageChecker());
            // The certificate itself must be in the store, or the builder cannot find the target
            // that the selector names.
            parameters.AddStore(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(others.Concat(new[] { cert }).ToList())));
            PkixCertPathBuilderResult result = new PkixCertPathBuilder().Build(parameters);
            // The path starts with the certificate and excludes the anchor. For cert → ICA → root
            // it is [cert, ICA], and Skip(1) returns [ICA].
            return result.CertPath.Certificates.Cast<X509Certificate>().Skip(1).ToList();
        }

        /// <summary>
        /// Hangs a user certificate into the tree under its intermediates (ChainPEM) and trust anchor, and sets the
        /// Issuer links; Issuer stays null if no imported trust anchor issued the top of its chain.
        /// </summary>
        /// <param name="cert"></param>
        internal void attach(BuddyCertificate cert)
        {
            // ChainPEM is issuer first, so its last entry is the one issued by the trust anchor.
            List<X509Certificate> chain = cert.ChainPEM.Select(CertificateOperations.parseCertificate).ToList();
            // Without intermediates, the certificate itself must have been issued by an anchor.
            X509Certificate top = chain.Count > 0 ? chain[chain.Count - 1] : cert.X509;
            Certificate parent = TrustAnchors.FirstOrDefault(a => isIssuer(a.X509, top));
            if (parent == null)
                return;
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                // Reuses an intermediate node shared by other user certificates. A user
                // certificate with the same X509 is never taken as a parent.
                Certificate node = parent.Children.FirstOrDefault(c => c.X509.Equals(chain[i]) && !(c is BuddyCertificate));
                if (node == null)
                {
                    node = new Certificate(chain[i]) { Issuer = parent };
                    parent.Children.Add(node);
                }
                parent = node;
            }
            // Hangs under the last intermediate or, without intermediates, directly under the
            // anchor.
            cert.Issuer = parent;
            parent.Children.Add(cert);
        }

        /// <summary>
        /// Lets a critical extended key usage pass path validation: CertificateOperations.checkAttributes checks it.
        /// </summary>
        private sealed class ExtendedKeyUsageChecker : PkixCertPathChecker
        {
            public override void Init(bool forward)
            {
            }

            public override bool IsForwardCheckingSupported()
            {
                return true;
            }

            public override ISet GetSupportedExtensions()
            {
                return null;
            }

            public override void Check(X509Certificate cert, ISet unresolvedCritExts)
            {
                // Marks a critical extended key usage as handled. Left in the set, it fails path
                // validation as an unresolved critical extension.
                unresolvedCritExts.Remove(Org.BouncyCastle.Asn1.X509.X509Extensions.ExtendedKeyUsage.Id);
            }
        }

        private static bool isIssuer(X509Certificate issuer, X509Certificate cert)
        {
            // The names must match, and the signature must verify against the candidate's key. Any
            // verification error counts as not the issuer.
            if (!issuer.SubjectDN.Equivalent(cert.IssuerDN))
                return false;
            try
            {
                cert.Verify(issuer.GetPublicKey());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Takes a user certificate out of the tree (with the intermediates left without children).
        /// </summary>
        /// <param name="cert"></param>
        public void removeEEFromChain(BuddyCertificate cert)
        {
            if (cert == null)
                return;
            Certificate node = cert;
            Certificate parent = cert.Issuer;
            cert.Issuer = null;
            while (parent != null)
            {
                for (int i = 0; i < parent.Children.Count; i++)
                {
                    // Compared by reference, so only this node is removed, even when another child
                    // wraps the same certificate.
                    if (ReferenceEquals(parent.Children[i], node))
                    {
                        parent.Children.RemoveAt(i);
                        break;
                    }
                }
                // Stops at the anchor, whose Issuer is null, or at a node still in use. For anchor
                // → ICA → cert, removing cert leaves ICA childless, so ICA is removed too and the
                // anchor is kept.
                if (parent.Issuer == null || parent.Children.Count > 0)
                    break;
                node = parent;
                parent = parent.Issuer;
            }
        }
        #endregion

        /// <summary>
        /// RTF of a certificate of the tree.
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public string printInfoRtf(Certificate cert)
        {
            return cert == null ? string.Empty : cert.printInfoRtf(false, false);
        }
    }
}
