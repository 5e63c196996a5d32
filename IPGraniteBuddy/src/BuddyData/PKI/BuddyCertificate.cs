using System;
using System.Collections.Generic;
using System.IO;

using BuddyData.Algorithms;
using BuddyOperation;

using Newtonsoft.Json;

using Org.BouncyCastle.X509;

namespace BuddyData.PKI
{
    /// <summary>
    /// The user's own certificate: its private key (a PKCS#12 file under the user's password, "CertID.pfx" in the
    /// certificates folder), its profiles and its algorithms. Persisted by CertificateCollection as JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class BuddyCertificate : Certificate
    {
        /// <summary>
        /// Creates a certificate with a new ID and the key store, not yet written, under the import password.
        /// </summary>
        /// <param name="x509"></param>
        /// <param name="pfx"></param>
        internal BuddyCertificate(X509Certificate x509, byte[] pfx) : base(x509)
        {
            // The key store's file name is built from this ID, so it must stay fixed once the key
            // store is written.
            CertID = Guid.NewGuid().ToString();
            PendingPfx = pfx;
        }

        /// <summary>
        /// Json.NET matches this parameter to the "CertificatePEM" JSON property by name, so
        /// renaming either one breaks loading. The other properties are set afterwards, and
        /// PendingPfx stays null, so a loaded certificate reads its key store from the file.
        /// </summary>
        [JsonConstructor]
        private BuddyCertificate(string CertificatePEM) : base(CertificateOperations.parseCertificate(CertificatePEM))
        {
        }

        #region Properties
        [JsonProperty]
        public string CertID { get; internal set; }

        /// <summary>
        /// True if imported from the legacy certificate file.
        /// </summary>
        [JsonProperty]
        public bool Migrated { get; internal set; }

        /// <summary>
        /// Getter-only, so it is written to JSON but read back only through the constructor.
        /// </summary>
        [JsonProperty]
        private string CertificatePEM
        {
            get { return LocalCertPEM; }
        }

        /// <summary>
        /// PEMs of the intermediate CAs between this certificate and its trust anchor, its issuer first.
        /// </summary>
        [JsonProperty]
        internal List<string> ChainPEM { get; set; } = new List<string>();

        [JsonProperty]
        internal ProfileCollection Profiles { get; set; } = new ProfileCollection();

        /// <summary>
        /// The JSON name differs from the property name. Stored files use "Algorithms", so renaming
        /// the JSON name orphans saved algorithms.
        /// </summary>
        [JsonProperty("Algorithms")]
        internal AlgorithmCollection AlgorithmStore { get; set; } = new AlgorithmCollection(new HashSet<Algorithm>());

        /// <summary>
        /// The key store while the certificate is not yet in the collection.
        /// </summary>
        internal byte[] PendingPfx;

        public string ProfilesString
        {
            get { return Profiles.GetProfilesString(); }
        }

        public List<string> ProfileIDs
        {
            get { return Profiles.GetProfileIDs(); }
        }

        /// <summary>
        /// Private key as a traditional OpenSSL PEM ("RSA PRIVATE KEY" / "EC PRIVATE KEY"); set by
        /// CertificateCollection.bc_unlock, wiped by clearAllCertificateData.
        /// </summary>
        public string LocalKeyPEM { get; internal set; }

        /// <summary>
        /// RSA private key as .NET XML (empty for EC); set and wiped with LocalKeyPEM.
        /// </summary>
        public string LocalKeyXML { get; internal set; }

        internal string PfxPath
        {
            get { return Path.Combine(UtilityFunctions.GetCertificatesPath(), CertID + ".pfx"); }
        }
        #endregion

        #region Key store
        internal byte[] readPfx()
        {
            // A pending key store takes precedence. Otherwise the file must exist, or
            // File.ReadAllBytes throws.
            return PendingPfx ?? File.ReadAllBytes(PfxPath);
        }

        internal void writePfx(byte[] pfx)
        {
            // While the key store is pending, the change stays in memory and no file is created
            // until storePfx.
            if (PendingPfx != null)
                PendingPfx = pfx;
            else
                File.WriteAllBytes(PfxPath, pfx);
        }

        /// <summary>
        /// Writes the pending key store to its file.
        /// </summary>
        internal void storePfx()
        {
            if (PendingPfx != null)
            {
                File.WriteAllBytes(PfxPath, PendingPfx);
                // Cleared after writing, so later reads and writes go to the file and a second
                // call does nothing.
                PendingPfx = null;
            }
        }
        #endregion

        internal override CertificateOperations.CertificateStatuses getStatus(out string message)
        {
            // The order of checks sets which status wins. A missing key outranks everything else,
            // and a migrated certificate without an issuer reports PartiallyMigrated rather than
            // NoTrustAnchor.
            if (PendingPfx == null && !File.Exists(PfxPath))
            {
                message = "The private key of the certificate " + DisplayName + " is missing.";
                return CertificateOperations.CertificateStatuses.Missing;
            }
            if (Issuer == null && Migrated)
            {
                message = "The migration of the certificate " + DisplayName + " is not complete: its trust anchor is not imported.";
                return CertificateOperations.CertificateStatuses.PartiallyMigrated;
            }
            if (Issuer == null)
            {
                message = "The trust anchor of the certificate " + DisplayName + " is not imported.";
                return CertificateOperations.CertificateStatuses.NoTrustAnchor;
            }
            return base.getStatus(out message);
        }

        #region Algorithms and profiles
        public bool hasAlgorithm(string uuid)
        {
            return AlgorithmStore.hasAlgorithm(uuid);
        }

        public Algorithm getAlgorithm(string uuid)
        {
            return AlgorithmStore.getAlgorithm(uuid);
        }

        public AlgorithmCollection getAlgorithmStore()
        {
            return AlgorithmStore;
        }

        /// <summary>
        /// Folder of this certificate's algorithm binaries for one IP-Granite system.
        /// </summary>
        /// <param name="system_id"></param>
        /// <returns></returns>
        public string getAlgorithmCollectionPath(string system_id)
        {
            // Split per certificate ID and then per system, so two certificates never share a
            // binaries folder.
            return Path.Combine(UtilityFunctions.GetAlgorithmsPath(), CertID, system_id);
        }

        public List<Algorithm> generateAlgorithmRemoveList(List<string> remote_ids)
        {
            return AlgorithmStore.generateAlgorithmRemoveList(remote_ids);
        }

        public List<Profile> generateProfileRemoveList(List<KeyValuePair<string, DateTime>> remote_ids, Profile connected_profile, DateTime last_update, int new_profile_count)
        {
            return Profiles.generateProfileRemoveList(remote_ids, connected_profile, last_update, new_profile_count);
        }

        /// <summary>
        /// True if the profile is missing here or older than the given update time.
        /// </summary>
        /// <param name="profile_id_pair">profile id, last update</param>
        /// <returns></returns>
        public bool hasOutdatedProfile(KeyValuePair<string, DateTime> profile_id_pair)
        {
            return Profiles.isNewer(profile_id_pair);
        }
        #endregion
    }
}
