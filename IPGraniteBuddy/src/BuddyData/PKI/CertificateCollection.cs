using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using BuddyData.Algorithms;
using BuddyOperation;

using Newtonsoft.Json;

using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace BuddyData.PKI
{
    /// <summary>
    /// The user's certificates with their profiles and algorithms, persisted as "Certificates.json" beside
    /// their key stores in the certificates folder.
    /// </summary>
    sealed class CertificateCollection : IEnumerable<BuddyCertificate>
    {
        private List<BuddyCertificate> Certificates = new List<BuddyCertificate>();

        private readonly List<CertificateOperations.CertificateErrors> ErrorList = new List<CertificateOperations.CertificateErrors>();

        private readonly object sync = new object();

        static readonly CertificateCollection certificatecollection_instance = new CertificateCollection();

        public static CertificateCollection Instance
        {
            get { return certificatecollection_instance; }
        }

        private CertificateCollection()
        {
            // Any load failure, such as an unreadable file or invalid JSON, leaves an empty
            // collection and the LoadXML error. The first saveToJSON then overwrites the file.
            try
            {
                loadFromJSON();
            }
            catch (Exception e)
            {
                Certificates = new List<BuddyCertificate>();
                ErrorList.Add(CertificateOperations.CertificateErrors.LoadXML);
                Logging.AppLogError("Certificate settings error - the certificate store is recreated: " + e.Message);
            }
            // Every loaded certificate is checked against its files and hung into the trust-anchor
            // tree, so Issuer is set after start-up.
            foreach (BuddyCertificate cert in Certificates)
            {
                cert.AlgorithmStore.checkFiles(cert.CertID);
                TrustAnchorCollection.Instance.attach(cert);
            }
            // A legacy certificate file still present is reported as ImportCert until
            // processErrorList clears it.
            if (File.Exists(UtilityFunctions.GetOldCertificatePath()))
            {
                ErrorList.Add(CertificateOperations.CertificateErrors.ImportCert);
            }
        }

        #region JSON
        private static string getJSONPath()
        {
            return Path.Combine(UtilityFunctions.GetCertificatesPath(), "Certificates.json");
        }

        private void loadFromJSON()
        {
            string path = getJSONPath();
            if (File.Exists(path))
            {
                // JSON holding only null deserialises to null; the fallback keeps Certificates
                // non-null.
                Certificates = JsonConvert.DeserializeObject<List<BuddyCertificate>>(File.ReadAllText(path)) ?? new List<BuddyCertificate>();
            }
        }

        /// <summary>
        /// Persists every certificate with its profiles and algorithms.
        /// </summary>
        public void saveToJSON()
        {
            lock (sync)
            {
                // Serialising under the lock keeps the list from changing mid-write. The whole
                // file is rewritten each time.
                File.WriteAllText(getJSONPath(), JsonConvert.SerializeObject(Certificates, Formatting.Indented));
            }
        }

        /// <summary>
        /// Discards unsaved changes of a certificate's profiles and algorithms by reading them back from disk.
        /// </summary>
        /// <param name="cert"></param>
        public void reloadCertificate(BuddyCertificate cert)
        {
            if (cert == null || !File.Exists(getJSONPath()))
                return;
            List<BuddyCertificate> stored = JsonConvert.DeserializeObject<List<BuddyCertificate>>(File.ReadAllText(getJSONPath()));
            BuddyCertificate saved = stored?.FirstOrDefault(c => c.CertID == cert.CertID);
            if (saved != null)
            {
                lock (sync)
                {
                    // The in-memory certificate keeps its identity but gets the disk copies of its
                    // profiles and algorithms. checkFiles is rerun on the replacement store.
                    cert.Profiles = saved.Profiles;
                    cert.AlgorithmStore = saved.AlgorithmStore;
                    cert.AlgorithmStore.checkFiles(cert.CertID);
                }
            }
        }
        #endregion

        #region Enumeration and lookup
        public IEnumerator<BuddyCertificate> GetEnumerator()
        {
            lock (sync)
            {
                // This enumerates a snapshot copied under the lock. Callers can loop without
                // holding the lock and are not broken by a concurrent add or remove, but they do
                // not see such changes.
                return Certificates.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public BuddyCertificate getCertificate(string cert_id)
        {
            lock (sync)
            {
                return Certificates.FirstOrDefault(c => c.CertID == cert_id);
            }
        }

        /// <summary>
        /// True if the same certificate is already imported.
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="existing">the stored one</param>
        /// <returns></returns>
        public bool contains(BuddyCertificate cert, out BuddyCertificate existing)
        {
            lock (sync)
            {
                // This matches by Certificate.Equals, meaning an identical encoding, not by
                // reference.
                existing = Certificates.FirstOrDefault(c => c.Equals(cert));
            }
            return existing != null;
        }

        /// <summary>
        /// True if the certificate renews a stored one: another certificate with the same subject (a renewal keeps
        /// the subject, dnQualifier included; a clone gets a new dnQualifier).
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="renewed">the stored certificate it renews</param>
        /// <returns></returns>
        public bool isRenewedCertificate(BuddyCertificate cert, out Certificate renewed)
        {
            lock (sync)
            {
                // Equivalent with inOrder false ignores RDN order. The identical certificate is
                // excluded, so re-importing the same file is not reported as a renewal.
                renewed = Certificates.FirstOrDefault(c => !c.Equals(cert) && c.X509.SubjectDN.Equivalent(cert.X509.SubjectDN, false));
            }
            return renewed != null;
        }
        #endregion

        #region Import
        /// <summary>
        /// Reads a certificate with its private key from a PKCS#12 file, validates it and hangs it into the
        /// trust-anchor tree; it is not added to the collection.
        /// </summary>
        /// <param name="pfx_path"></param>
        /// <param name="password"></param>
        /// <param name="migrating">true for the legacy certificate: no chain to a trust anchor is required</param>
        /// <returns></returns>
        public BuddyCertificate importCentralisedCertificate(string pfx_path, string password, bool migrating)
        {
            Pkcs12Store store = CertificateOperations.loadPkcs12(File.ReadAllBytes(pfx_path), password);
            string alias = CertificateOperations.getKeyAlias(store);
            if (alias == null)
                throw new InvalidDataException("The file holds no private key.");
            X509Certificate cert = store.GetCertificate(alias).Certificate;
            AsymmetricKeyParameter key = store.GetKey(alias).Key;
            // Key and certificate must be both RSA or both non-RSA. This is checked first so that
            // a mixed pair reports AlgSignTypeMismatch rather than a key mismatch.
            if ((key is RsaKeyParameters) != (cert.GetPublicKey() is RsaKeyParameters))
                throw new AlgSignTypeMismatch();
            if (!CertificateOperations.keyMatches(key, cert.GetPublicKey()))
                throw new InvalidDataException("The private key does not belong to the certificate.");
            // These are candidate certificates for path building: the stored chain plus loose
            // certificate entries. The end-entity itself is excluded, and duplicates (equal
            // encodings) are dropped.
            List<X509Certificate> others = store.GetCertificateChain(alias).Select(e => e.Certificate)
                .Concat(store.Aliases.Cast<string>().Where(store.IsCertificateEntry).Select(a => store.GetCertificate(a).Certificate))
                .Where(c => !c.Equals(cert)).Distinct().ToList();
            return createCertificate(cert, key, others, password, migrating);
        }

        /// <summary>
        /// Validates a certificate (subject, expiry, attributes, chain to a trust anchor unless migrating) and makes
        /// it a BuddyCertificate whose key store holds the key and chain under the password, attached to the tree.
        /// </summary>
        internal BuddyCertificate createCertificate(X509Certificate cert, AsymmetricKeyParameter key, List<X509Certificate> others, string password, bool migrating)
        {
            if (cert.SubjectDN.GetValueList(X509Name.CN).Count == 0)
                throw new CertificateSubjectException();
            // Only Expired is rejected; a certificate near expiry (Warn) is accepted.
            if (CertificateOperations.GetExpiryStatus(new Certificate(cert), out string expiry) == CertificateOperations.CertificateStatuses.Expired)
                throw new CertificateExpiredException(expiry);
            CertificateOperations.checkAttributes(cert);
            // A migrating certificate skips path building, so others is stored unverified.
            List<X509Certificate> chain = migrating ? others : TrustAnchorCollection.Instance.buildPath(cert, others);
            // The key store holds the end-entity first, then its chain, under the display name.
            Pkcs12Store store = CertificateOperations.createPkcs12(key, new[] { cert }.Concat(chain), new Certificate(cert).DisplayName);
            BuddyCertificate buddy_cert = new BuddyCertificate(cert, CertificateOperations.savePkcs12(store, password))
            {
                Migrated = migrating,
                ChainPEM = migrating ? new List<string>() : chain.Select(CertificateOperations.toPem).ToList()
            };
            TrustAnchorCollection.Instance.attach(buddy_cert);
            return buddy_cert;
        }

        /// <summary>
        /// Imports the legacy certificate with the legacy profiles and algorithms, then moves the legacy file away.
        /// </summary>
        /// <param name="password"></param>
        public void importOldCert(string password)
        {
            BuddyCertificate cert = importCentralisedCertificate(UtilityFunctions.GetOldCertificatePath(), password, true);
            // The cast picks the ProfileCollection constructor overload taking a list.
            cert.Profiles = new ProfileCollection((List<string>)null);
            cert.AlgorithmStore = new AlgorithmCollection(cert.CertID);
            // The certificate is saved before the legacy file is moved, and any import failure
            // throws before the move. As a result, a failed import leaves the legacy file to be
            // offered again.
            add(cert);
            moveOldCert();
            IPGSystemCollection.Instance.searchMissingCertificateInfo();
        }

        /// <summary>
        /// Renames the legacy certificate file to "*.old" so that it is not offered again.
        /// </summary>
        public void moveOldCert()
        {
            string old_path = UtilityFunctions.GetOldCertificatePath();
            try
            {
                // File.Move fails when the target exists, so an earlier ".old" is deleted first.
                // File.Delete ignores a missing file. Failures here are only logged.
                File.Delete(old_path + ".old");
                File.Move(old_path, old_path + ".old");
            }
            catch (Exception e)
            {
                Logging.AppLogError("The legacy certificate cannot be moved: " + e.Message);
            }
        }

        /// <summary>
        /// Completes the migration of a legacy certificate: the root CA in its key store becomes a trust anchor
        /// and the certificate's chain is built to it.
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="password"></param>
        /// <param name="success">false if the certificate still could not be chained to the new trust anchor</param>
        /// <returns>false if the key store holds no root CA</returns>
        public bool completeCertificateMigration(BuddyCertificate cert, string password, out bool success)
        {
            success = false;
            Pkcs12Store store = CertificateOperations.loadPkcs12(cert.readPfx(), password);
            // The chain starts with the end-entity, which Skip(1) drops, leaving only the CA
            // certificates.
            List<X509Certificate> chain = store.GetCertificateChain(CertificateOperations.getKeyAlias(store)).Select(e => e.Certificate).Skip(1).ToList();
            // A root is recognised as self-issued: its issuer DN is equivalent to its subject DN.
            X509Certificate root = chain.FirstOrDefault(c => c.IssuerDN.Equivalent(c.SubjectDN));
            if (root == null)
                return false;
            // The root must be a trust anchor before buildPath so that the path can end there. It
            // stays a trust anchor even if chaining fails below.
            TrustAnchorCollection.Instance.add(root);
            try
            {
                cert.ChainPEM = TrustAnchorCollection.Instance.buildPath(cert.X509, chain).Select(CertificateOperations.toPem).ToList();
                // The certificate is detached from its old position before attach hangs it under
                // the newly found issuer.
                TrustAnchorCollection.Instance.removeEEFromChain(cert);
                TrustAnchorCollection.Instance.attach(cert);
                // Success means attach found an issuer. A path that built without error can still
                // leave Issuer null.
                success = cert.Issuer != null;
                saveToJSON();
            }
            catch (Exception e)
            {
                Logging.AppLogError("The migrated certificate " + cert.DisplayName + " cannot be chained: " + e.Message);
            }
            // True only says a root CA was found; success reports whether chaining worked.
            return true;
        }
        #endregion

        #region Add, replace, remove
        /// <summary>
        /// Adds an imported certificate and writes its key store.
        /// </summary>
        /// <param name="cert"></param>
        public void add(BuddyCertificate cert)
        {
            lock (sync)
            {
                // The reference check keeps a re-added object from being listed twice. A different
                // object with an equal encoding would still be added; contains detects that case.
                cert.storePfx();
                if (!Certificates.Any(c => ReferenceEquals(c, cert)))
                    Certificates.Add(cert);
            }
            saveToJSON();
        }

        /// <summary>
        /// Puts an imported certificate in the place of a stored one: it takes the stored one's ID (so its systems,
        /// algorithm folder and key store file), profiles and algorithms.
        /// </summary>
        /// <param name="new_cert"></param>
        /// <param name="old_cert"></param>
        /// <returns>false if the old certificate was not stored (the new one is then added)</returns>
        public bool replace(BuddyCertificate new_cert, BuddyCertificate old_cert)
        {
            int index;
            lock (sync)
            {
                index = Certificates.FindIndex(c => ReferenceEquals(c, old_cert));
            }
            if (index < 0)
            {
                add(new_cert);
                return false;
            }
            lock (sync)
            {
                // The ID must be taken over before storePfx so that the new key store overwrites
                // the old certificate's file, not a new one.
                new_cert.CertID = old_cert.CertID;
                new_cert.Profiles = old_cert.Profiles;
                new_cert.AlgorithmStore = old_cert.AlgorithmStore;
                new_cert.storePfx();
                Certificates[index] = new_cert;
            }
            TrustAnchorCollection.Instance.removeEEFromChain(old_cert);
            saveToJSON();
            return true;
        }

        /// <summary>
        /// Removes a certificate with its key store, profiles, algorithm folder and system memberships.
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public bool remove(BuddyCertificate cert)
        {
            try
            {
                lock (sync)
                {
                    // A certificate not held by reference changes nothing and returns false.
                    if (Certificates.RemoveAll(c => ReferenceEquals(c, cert)) == 0)
                        return false;
                }
                TrustAnchorCollection.Instance.removeEEFromChain(cert);
                // Profile and algorithm removal still use cert.CertID, which stays valid after the
                // certificate leaves the list.
                foreach (string profile_id in cert.ProfileIDs)
                {
                    IPGSystemCollection.Instance.tryRemoveProfile(cert.CertID, profile_id);
                }
                foreach (Algorithm algorithm in cert.AlgorithmStore)
                {
                    IPGSystemCollection.Instance.tryRemoveAlgorithm(cert.CertID, algorithm.UUID);
                }
                IPGSystemCollection.Instance.removeCertificateAllSystems(cert.CertID);
                File.Delete(cert.PfxPath);
                string algorithm_path = Path.Combine(UtilityFunctions.GetAlgorithmsPath(), cert.CertID);
                // The algorithm folder is deleted recursively, with everything in it.
                if (Directory.Exists(algorithm_path))
                    Directory.Delete(algorithm_path, true);
                saveToJSON();
                return true;
            }
            catch (Exception e)
            {
                Logging.AppLogError("The certificate " + cert?.SubjectInfo + " cannot be removed: " + e.Message);
                return false;
            }
        }
        #endregion

        #region Keys and passwords
        /// <summary>
        /// Decrypts the certificate's private key for a connection (LocalKeyPEM, LocalKeyXML); a wrong password
        /// throws CryptographicException.
        /// </summary>
        /// <param name="password"></param>
        /// <param name="cert"></param>
        public void bc_unlock(string password, BuddyCertificate cert)
        {
            Pkcs12Store store = CertificateOperations.loadPkcs12(cert.readPfx(), password);
            AsymmetricKeyParameter key = store.GetKey(CertificateOperations.getKeyAlias(store)).Key;
            string key_xml = string.Empty;
            // Only an RSA key with CRT parameters yields an XML form. Other keys leave LocalKeyXML
            // empty.
            if (key is RsaPrivateCrtKeyParameters rsa_key)
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(DotNetUtilities.ToRSAParameters(rsa_key));
                    key_xml = rsa.ToXmlString(true);
                }
            }
            lock (sync)
            {
                // Both forms are set under the lock so that readers see a matching pair.
                cert.LocalKeyPEM = CertificateOperations.toPem(key);
                cert.LocalKeyXML = key_xml;
            }
        }

        /// <summary>
        /// Re-encrypts a certificate's key store under a new password.
        /// </summary>
        /// <param name="old_password"></param>
        /// <param name="new_password"></param>
        /// <param name="cert"></param>
        /// <returns>false if the old password is wrong</returns>
        public bool changePassword(string old_password, string new_password, Certificate cert)
        {
            BuddyCertificate buddy_cert = cert as BuddyCertificate;
            if (buddy_cert == null)
                throw new ApplicationException("Only a client certificate has a password.");
            Pkcs12Store store;
            try
            {
                store = CertificateOperations.loadPkcs12(buddy_cert.readPfx(), old_password);
            }
            catch (CryptographicException)
            {
                return false;
            }
            // The file is overwritten only after the old password has opened the store and the
            // store has been saved under the new one.
            byte[] pfx = CertificateOperations.savePkcs12(store, new_password);
            lock (sync)
            {
                buddy_cert.writePfx(pfx);
            }
            return true;
        }

        /// <summary>
        /// Wipes the decrypted private keys of all certificates.
        /// </summary>
        public void clearAllCertificateData()
        {
            lock (sync)
            {
                foreach (BuddyCertificate cert in Certificates)
                {
                    cert.LocalKeyPEM = null;
                    cert.LocalKeyXML = null;
                }
            }
        }
        #endregion

        #region Status and errors
        /// <summary>
        /// Status of a certificate: Missing (none, or its key store is gone), PartiallyMigrated, NoTrustAnchor,
        /// then by expiry Expired, Warn or OK.
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="message">text for the user</param>
        /// <returns></returns>
        public CertificateOperations.CertificateStatuses getStatus(BuddyCertificate cert, out string message)
        {
            if (cert == null)
            {
                message = "No certificate.";
                return CertificateOperations.CertificateStatuses.Missing;
            }
            return cert.getStatus(out message);
        }

        /// <summary>
        /// Removes all errors of the given type found in the certificates' profile collections.
        /// </summary>
        /// <param name="error_type"></param>
        /// <returns>true if any certificate had it</returns>
        public bool processErrorList(ProfileCollection.ProfileErrors error_type)
        {
            bool found = false;
            foreach (BuddyCertificate cert in this)
            {
                // found is on the right so that every certificate's errors are processed; with it
                // on the left, the loop would stop processing after the first hit.
                found = cert.Profiles.processErrorList(error_type) || found;
            }
            return found;
        }

        /// <summary>
        /// Removes all errors of the given type from the error list.
        /// </summary>
        /// <param name="error_type"></param>
        /// <returns>true if any error of the type was present</returns>
        public bool processErrorList(CertificateOperations.CertificateErrors error_type)
        {
            lock (sync)
            {
                return ErrorList.RemoveAll(e => e == error_type) > 0;
            }
        }
        #endregion

        #region Profiles and algorithms
        /// <summary>
        /// A connection token for a profile of a certificate; ConnectionTokenException if the certificate does not hold it.
        /// </summary>
        /// <param name="cert_id"></param>
        /// <param name="profile_id"></param>
        /// <returns></returns>
        public ConnectionToken getConnectionToken(string cert_id, string profile_id)
        {
            BuddyCertificate cert = getCertificate(cert_id);
            if (cert == null)
                throw new ConnectionTokenException("No certificate with the required ID");
            ConnectionToken token = cert.Profiles.getConnectionToken(profile_id);
            token.Certificate = cert;
            return token;
        }

        /// <summary>
        /// Adds (or puts back, after an edit) a profile to a certificate, and both to the profile's system (Local if none).
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="profile"></param>
        public void addProfileToCert(BuddyCertificate cert, Profile profile)
        {
            lock (sync)
            {
                // Removing first means an edited profile replaces its earlier entry instead of
                // being added twice.
                cert.Profiles.remove(profile);
                cert.Profiles.add(profile);
            }
            // A profile without a system gives an empty ID.
            string system_id = IPGSystemCollection.Instance.getSystemForProfile(profile.ProfileID)?.ID ?? string.Empty;
            IPGSystemCollection.Instance.addProfileToSystem(system_id, profile.ProfileID);
            IPGSystemCollection.Instance.addCertificateToSystem(system_id, cert.CertID);
        }

        /// <summary>
        /// Removes a profile from a certificate (and from its systems unless another certificate there holds it).
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="profile"></param>
        /// <param name="log_path">the profile's connection log with this certificate</param>
        /// <returns>true if the certificate held the profile</returns>
        public bool removeProfileFromCert(BuddyCertificate cert, Profile profile, out string log_path)
        {
            // The log path is taken before removal, while cert and profile still form a token; the
            // caller deletes the file.
            log_path = new ConnectionToken { Certificate = cert, Profile = profile }.getLogPath();
            bool removed;
            lock (sync)
            {
                removed = cert.Profiles.remove(profile);
            }
            if (removed)
                IPGSystemCollection.Instance.tryRemoveProfile(cert.CertID, profile.ProfileID);
            return removed;
        }

        /// <summary>
        /// Adds or replaces a profile managed by an IP-Granite system.
        /// </summary>
        /// <param name="system"></param>
        /// <param name="cert"></param>
        /// <param name="profile"></param>
        /// <param name="did_add"></param>
        /// <param name="did_update"></param>
        /// <param name="old_log">connection log of the replaced profile if it was renamed</param>
        public void addUpdateManagedProfile(IPGSystem system, BuddyCertificate cert, Profile profile, out bool did_add, out bool did_update, out string old_log)
        {
            old_log = null;
            lock (sync)
            {
                Profile existing = cert.Profiles.getProfile(profile.ProfileID);
                did_add = existing == null;
                did_update = !did_add;
                // The log file name depends on the profile name, so the old path is recorded only
                // when a rename changes it.
                if (existing != null && existing.Name != profile.Name)
                    old_log = new ConnectionToken { Certificate = cert, Profile = existing }.getLogPath();
                cert.Profiles.remove(profile);
                // The profile is marked remote before it is added, so the stored entry carries the
                // flag.
                profile.RemoteProfile = true;
                cert.Profiles.add(profile);
            }
            IPGSystemCollection.Instance.addProfileToSystem(system.ID, profile.ProfileID);
            IPGSystemCollection.Instance.addCertificateToSystem(system.ID, cert.CertID);
        }

        /// <summary>
        /// Removes algorithms from a certificate (and from its systems unless another certificate there holds them).
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="algorithms"></param>
        /// <returns>true if any was removed</returns>
        public bool removeAlgorithmFromCert(BuddyCertificate cert, List<Algorithm> algorithms)
        {
            if (cert == null || algorithms == null || algorithms.Count == 0)
                return false;
            bool removed = false;
            lock (sync)
            {
                // The algorithm files are checked before removal so the store matches the disk.
                cert.AlgorithmStore.checkFiles(cert.CertID);
                foreach (Algorithm algorithm in algorithms)
                {
                    // removed is on the right so that every algorithm is removed, not just the
                    // first one that matches.
                    removed = cert.AlgorithmStore.remove(algorithm) || removed;
                }
            }
            // System membership is cleared for every requested algorithm, even one this
            // certificate did not hold.
            foreach (Algorithm algorithm in algorithms)
            {
                IPGSystemCollection.Instance.tryRemoveAlgorithm(cert.CertID, algorithm.UUID);
            }
            // The file is written only if something changed.
            if (removed)
                saveToJSON();
            return removed;
        }

        /// <summary>
        /// Deletes a connection log file if there is one.
        /// </summary>
        /// <param name="log_path"></param>
        public void RemoveConnectionLog(string log_path)
        {
            try
            {
                if (!string.IsNullOrEmpty(log_path) && File.Exists(log_path))
                    File.Delete(log_path);
            }
            catch { }
        }
        #endregion

        #region RTF
        /// <summary>
        /// RTF of the profiles, systems and algorithms of a certificate.
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public string printGeneralInfoRtf(BuddyCertificate cert)
        {
            StringBuilder sb = new StringBuilder(CertificateOperations.RtfHeader);
            sb.Append(@"\b Profiles:\b0 \line ");
            foreach (Profile profile in cert.Profiles.getOrderedList())
            {
                sb.Append(CertificateOperations.rtfEscape(profile.Name) + @"\line ");
            }
            sb.Append(@"\line \b Systems:\b0 \line ");
            foreach (string system_name in IPGSystemCollection.Instance.getSystemNamesForCertificate(cert.CertID))
            {
                sb.Append(CertificateOperations.rtfEscape(system_name) + @"\line ");
            }
            sb.Append(@"\line \b Algorithms:\b0 \line ");
            foreach (Algorithm algorithm in cert.AlgorithmStore.getOrderedList())
            {
                sb.Append(CertificateOperations.rtfEscape(algorithm.ToString()) + @"\line ");
            }
            sb.Append("\\line}");
            return sb.ToString();
        }

        /// <summary>
        /// RTF of the attributes of a certificate.
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="certificate_info_append">true: appended to an open RTF document (no header)</param>
        /// <param name="leave_open">true: the document is not closed</param>
        /// <returns></returns>
        public string printInfoRtf(BuddyCertificate cert, bool certificate_info_append, bool leave_open)
        {
            return cert == null ? string.Empty : cert.printInfoRtf(certificate_info_append, leave_open);
        }

        /// <summary>
        /// RTF of a connection token: the profile, then its certificate.
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="profile"></param>
        /// <returns></returns>
        public string printTokenInfoRtf(BuddyCertificate cert, Profile profile)
        {
            // A missing certificate or profile, or a profile the certificate does not hold, gives
            // empty RTF.
            if (cert == null || profile == null || !cert.Profiles.Contains(profile))
                return string.Empty;
            // The profile's RTF comes first; the certificate part is appended without a header and
            // closes the document.
            return cert.Profiles.printProfileInfoRtf(profile, true) + cert.printInfoRtf(true, false);
        }
        #endregion
    }
}
