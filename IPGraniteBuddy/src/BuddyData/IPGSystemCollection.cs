/*
 * Keeps one process-wide set of IPGSystem records, loaded from a JSON file and written back to it,
 * and answers lookups that link systems to certificate, algorithm and profile IDs. The private
 * constructor loads the file and makes sure a system named "Local" with an empty ID exists. It
 * also drops systems that hold no certificates, algorithms or profiles. If that fails, it backs up
 * the file and starts again with a Local system. Most mutators rewrite the whole file through
 * saveToJSON right after changing memory. validateData and searchMissingCertificateInfo reconcile
 * the sets against CertificateCollection.Instance, and the second of these does not save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using BuddyOperation;
using BuddyData.PKI;

namespace BuddyData
{
    /// <summary>
    /// The only instance comes from the static field initializer, so the constructor's load and
    /// repair run once, before Instance is first used.
    /// </summary>
    sealed class IPGSystemCollection
    {
        /// <summary>
        /// Lookups in this class scan the set linearly by ID. Whether Add rejects a second system
        /// depends on IPGSystem's own equality.
        /// </summary>
        HashSet<IPGSystem> IPGSystems;

        static readonly IPGSystemCollection systemcollection_instance = new IPGSystemCollection();

        public static IPGSystemCollection Instance
        {
            get{ return systemcollection_instance; }
        }

        /// <summary>
        /// Any exception in the try block goes to the recovery branch. That includes a JSON parse
        /// error, a file error, and the InvalidDataException thrown on a null load.
        /// </summary>
        private IPGSystemCollection()
        {
            try
            {
                IPGSystems = new HashSet<IPGSystem>();
                //Load in JSON file
                if (!loadFromJSON())
                {
                    // Reached when the file exists but deserializes to null, for example when the
                    // file is empty or holds just "null". A missing file instead leaves the empty
                    // set from the line above, so loading counts as a success.
                    throw new InvalidDataException();
                }
                //Check if local system already exists, if not create it
                //  And check for empty IPGSystems
                bool find_local_sys = false;
                // IDs are gathered and removed after the loop, because removing from a HashSet
                // while enumerating it throws.
                List<string> remove_list = new List<string>();
                foreach (IPGSystem system in IPGSystems)
                {
                    // Local is recognised only by the name "Local" together with an empty ID.
                    // Because of the else-if, an empty Local is never queued for removal.
                    if (system.Name.Equals("Local") && system.ID.Equals(string.Empty))
                    {
                        find_local_sys = true;
                    }
                    else if (system.AlgorithmIDs.Count == 0 && system.CertificateIDs.Count == 0 && system.ProfileIDs.Count == 0)
                    {
                        remove_list.Add(system.ID);
                    }
                }
                //Create new local system - if it doesn't exist
                if (!find_local_sys)
                {
                    // The local system is keyed by string.Empty. getSystemName and
                    // searchMissingCertificateInfo look it up that way.
                    IPGSystem local_system = new IPGSystem(string.Empty, "Local");
                    IPGSystems.Add(local_system);
                    // Saving right away means the file holds the Local entry even if no empty
                    // systems need removing.
                    saveToJSON();
                }
                //Remove Empty IPGSystems
                foreach (string system_id in remove_list)
                {
                    // Each remove call rewrites the file and takes only the first system with that
                    // ID.
                    remove(system_id);
                }
            }
            catch (Exception e)
            {
                // If the failure came after a successful load, the loaded entries stay in memory.
                // Only a null set is replaced below, and a new Local is added alongside what is
                // there.
                Logging.AppLogError("IP-Granite system settings error - the system store is recreated: " + e.Message);
                //Keep the unreadable file beside the new one
                string ipg_sys_file_path = UtilityFunctions.GetIPGSystemJSONPath();
                if (File.Exists(ipg_sys_file_path))
                {
                    // Copy overwrites any earlier .bak, so only the latest unreadable file is
                    // kept. saveToJSON below then replaces the original.
                    File.Copy(ipg_sys_file_path, ipg_sys_file_path + ".bak", true);
                }
                //Create empty collecction if it does not exist
                if(IPGSystems == null)
                {
                    IPGSystems = new HashSet<IPGSystem>();
                }
                //Create new local system
                IPGSystem local_system = new IPGSystem(string.Empty, "Local");
                IPGSystems.Add(local_system);
                // An exception here is not caught, so it leaves the static initializer, and every
                // use of Instance then throws TypeInitializationException.
                saveToJSON();
            }
        }

        /// <summary>
        /// When the file is present, it replaces IPGSystems wholesale with whatever Json.NET
        /// returns. Malformed JSON throws to the constructor's catch. When the file is absent, the
        /// set is left as the caller made it.
        /// </summary>
        private bool loadFromJSON()
        {
            string ipg_sys_file_path = UtilityFunctions.GetIPGSystemJSONPath();

            if (System.IO.File.Exists(ipg_sys_file_path))
            {
                string ipg_sys_file_string = File.ReadAllText(ipg_sys_file_path);

                IPGSystems = JsonConvert.DeserializeObject<HashSet<IPGSystem>>(ipg_sys_file_string);
            }

            return IPGSystems != null ? true : false;
        }

        /// <summary>
        /// Serializes the whole set with indentation and overwrites the file on every call, with no
        /// batching.
        /// </summary>
        private void saveToJSON()
        {
            string ipg_sys_file_path = UtilityFunctions.GetIPGSystemJSONPath();
            string ipg_sys_file_string = JsonConvert.SerializeObject(IPGSystems, Newtonsoft.Json.Formatting.Indented);

            File.WriteAllText(ipg_sys_file_path, ipg_sys_file_string);
        }

        /// <summary>
        /// Returns the first system whose ID equals system_id, or null. A null system_id matches
        /// nothing.
        /// </summary>
        public IPGSystem getSystem(string system_id)
        {
            foreach (IPGSystem system in IPGSystems)
            {
                if(system.ID.Equals(system_id))
                {
                    return system;
                }
            }
            return null;
        }

        /// <summary>
        /// A null or empty ID returns "Local" without reading the set, even if the stored empty-ID
        /// system was renamed through addUpdateSystem. An unknown ID gets the placeholder text.
        /// </summary>
        public string getSystemName(string system_id)
        {
            if(String.IsNullOrEmpty(system_id))
            {
                return "Local";
            }

            foreach (IPGSystem system in IPGSystems)
            {
                if (system.ID.Equals(system_id))
                {
                    return system.Name;
                }
            }

            return "No System Name";
        }

        /// <summary>
        /// Saves only when HashSet.Add reports the system as new, so adding an equal system again
        /// writes nothing.
        /// </summary>
        public void add(IPGSystem system)
        {
            if(IPGSystems.Add(system))
            {
                saveToJSON();
            }
        }

        public void add(string id, string name, DateTime lastUpdate)
        {
            IPGSystem system = new IPGSystem(id, name, lastUpdate);

            if(IPGSystems.Add(system))
            {
                saveToJSON();
            }
        }

        /// <summary>
        /// Returning straight after Remove keeps the enumeration valid. Only the first system with
        /// the ID is removed.
        /// </summary>
        public bool remove(string systemID)
        {
            foreach (IPGSystem system in IPGSystems)
            {
                if(system.ID.Equals(systemID))
                {
                    IPGSystems.Remove(system);
                    saveToJSON();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Merges a system received from elsewhere. It returns true when the caller should go on to
        /// compare certificates: either the ID is unknown here, or the received LastUpdateUTC is
        /// later. updated is true only in the second case. Example: local 10:00 and received 10:05
        /// gives Compare &lt; 0, so the name and time are taken, the file is saved, and both flags
        /// are true. A received time of 10:00 or earlier leaves both false and changes nothing.
        /// </summary>
        public bool addUpdateSystem(IPGSystem recv_sys, out bool updated)
        {
            IPGSystem local_match = getSystem(recv_sys.ID);
            bool certificate_compare = false;

            updated = false;

            if (local_match != null)
            {
                if(DateTime.Compare(local_match.LastUpdateUTC, recv_sys.LastUpdateUTC) < 0)
                {
                    //Update to most recent System info
                    if(local_match.Name != recv_sys.Name)
                    {
                        Logging.AppLogInformation(BuddyUI.Properties.Resources.logSystemUpdatedNameChange + recv_sys.Name);
                        local_match.Name = recv_sys.Name;
                    }
                    // The name is replaced only when it differs, but the timestamp is always
                    // advanced so that a repeat of the same data is later ignored.
                    local_match.LastUpdateUTC = recv_sys.LastUpdateUTC;
                    saveToJSON();
                    updated = true;
                    certificate_compare = true;
                }
            }
            else
            {
                //New System - Add to collection
                Logging.AppLogInformation(BuddyUI.Properties.Resources.logSystemUpdatedAdded);
                // For a new system, updated stays false even though the collection changed.
                this.add(recv_sys);
                certificate_compare = true;
            }

            return certificate_compare;
        }

        /// <summary>
        /// Trims each system's profile and algorithm sets to the IDs carried by at least one of its
        /// certificates that CertificateCollection still knows. Certificate IDs that resolve to
        /// nothing are then dropped from every system. Example: a system with certificates A and B
        /// and profiles P1 and P2, where A lists only P1 and B is unknown, ends with profiles {P1},
        /// and B is removed everywhere. A system with no certificates ends with empty profile and
        /// algorithm sets.
        /// </summary>
        public void validateData()
        {
            List<string> idsToRemove = new List<string>();

            //Ensure the Certifictes, ProfileIDs, and Algorithms exist in the correct system
            foreach (IPGSystem system in IPGSystems)
            {
                // Fresh sets are built and assigned after the certificate loop rather than
                // removing from the existing sets while they are enumerated.
                HashSet<string> sysprofiles = new HashSet<string>();
                HashSet<string> sysalgorithms = new HashSet<string>();
                foreach (string certid in system.CertificateIDs)
                {
                    BuddyCertificate bCert = CertificateCollection.Instance.getCertificate(certid);

                    if (bCert == null)
                        idsToRemove.Add(certid);
                    else
                    {
                        foreach (string profileid in system.ProfileIDs)
                        {
                            if(bCert.ProfileIDs.Contains(profileid))
                            {
                                sysprofiles.Add(profileid);
                            }
                        }
                        foreach (string algorithmid in system.AlgorithmIDs)
                        {
                            if (bCert.hasAlgorithm(algorithmid))
                            {
                                sysalgorithms.Add(algorithmid);
                            }
                        }
                    }
                }
                system.ProfileIDs = sysprofiles;
                system.AlgorithmIDs = sysalgorithms;
            }

            // Unknown certificates are removed only after the loop over IPGSystems ends. Each call
            // saves once, then the final save covers the trimmed profile and algorithm sets.
            foreach (string certid in idsToRemove)
            {
                removeCertificateAllSystems(certid);
            }

            saveToJSON();
        }

        /// <summary>
        /// Puts into the empty-ID system every certificate that has at least one profile but is
        /// listed by no system, together with its profile IDs and algorithm UUIDs. Certificates
        /// without profiles are skipped. The changes stay in memory until some later call saves.
        /// </summary>
        public void searchMissingCertificateInfo()
        {
            //Find all certieficates and populate Local system (Empty System ID)
            foreach (BuddyCertificate certificate in CertificateCollection.Instance)
            {
                if (certificate.ProfileIDs.Count > 0)
                {
                    bool findSystemWithCertificate = false;
                    foreach (IPGSystem systemTest in IPGSystems)
                    {
                        if (systemTest.CertificateIDs.Contains(certificate.CertID))
                        {
                            findSystemWithCertificate = true;
                            break;
                        }
                    }
                    if (!findSystemWithCertificate)
                    {
                        // This depends on a system with an empty ID being present, as the
                        // constructor arranges. getSystem returns null otherwise.
                        IPGSystem localSystem = getSystem(string.Empty);
                        localSystem.CertificateIDs.Add(certificate.CertID);
                        localSystem.ProfileIDs.UnionWith(certificate.ProfileIDs);
                        foreach (Algorithms.Algorithm alg in certificate.getAlgorithmStore())
                        {
                            localSystem.AlgorithmIDs.Add(alg.UUID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The loop does not stop at a match, so if several systems share the ID the last one's
        /// tokens win. An unknown ID gives an empty set.
        /// </summary>
        public HashSet<ConnectionToken> getConnectionTokens(string system_id)
        {
            HashSet<ConnectionToken> connection_tokens = new HashSet<ConnectionToken>();

            foreach (IPGSystem system in IPGSystems)
            {
                if (system.ID.Equals(system_id))
                {
                    connection_tokens = system.GetConnectionTokens();
                }
            }

            return connection_tokens;
        }

        public HashSet<ConnectionToken> getConnectionTokens()
        {
            HashSet<ConnectionToken> connection_tokens = new HashSet<ConnectionToken>();

            foreach (IPGSystem system in IPGSystems)
            {
                // Tokens from all systems are merged, and equal tokens collapse under
                // ConnectionToken's equality.
                connection_tokens.UnionWith(system.GetConnectionTokens());
            }

            return connection_tokens;
        }

        public ConnectionToken getConnectionToken(string system_id, string certificate_id, string profile_id)
        {
            foreach (IPGSystem system in IPGSystems)
            {
                if (system.ID.Equals(system_id))
                {
                    // Only the first system with the ID is asked. The result for an unknown system
                    // is null.
                    return system.GetConnectionToken(certificate_id, profile_id);
                }
            }

            return null;
        }

        //Certificates
        public HashSet<string> getCertificatesInSystem(string system_id)
        {
            foreach (IPGSystem system in IPGSystems)
            {
                if(system.ID.Equals(system_id))
                {
                    return system.CertificateIDs;
                }
            }
            // An unknown system yields a new empty set, so callers never get null here.
            return new HashSet<string>();
        }

        /// <summary>
        /// A certificate can belong to several systems, so all matches are collected.
        /// </summary>
        public HashSet<IPGSystem> getSystemsForCertificate(string certificate_id)
        {
            HashSet<IPGSystem> systems = new HashSet<IPGSystem>();

            foreach (IPGSystem system in IPGSystems)
            {
                if(system.CertificateIDs.Contains(certificate_id))
                {
                    systems.Add(system);
                }
            }

            return systems;
        }

        public List<string> getSystemNamesForCertificate(string certificate_id)
        {
            List<string> system_names = new List<string>();

            foreach (IPGSystem system in IPGSystems)
            {
                if (system.CertificateIDs.Contains(certificate_id))
                {
                    system_names.Add(system.Name);
                }
            }

            return system_names;
        }
        //Add certificate
        public void addCertificateToSystem(string system_id, string certificate_id)
        {
            // Saves whenever the system is found, even if the ID was already present. An unknown
            // system_id changes and saves nothing.
            foreach (IPGSystem system in IPGSystems)
            {
                if (system.ID.Equals(system_id))
                {
                    system.CertificateIDs.Add(certificate_id);
                    saveToJSON();
                    break;
                }
            }
        }

        //Remove certificate
        public void removeCertificateFromSystem(string system_id, string certificate_id)
        {
            // A match saves here and again after the loop. An unknown system_id still writes the
            // file once.
            foreach (IPGSystem system in IPGSystems)
            {
                if (system.ID.Equals(system_id))
                {
                    system.CertificateIDs.Remove(certificate_id);
                    this.saveToJSON();
                    break;
                }
            }
            this.saveToJSON();
        }

        /// <summary>
        /// Leaves each system's profile and algorithm IDs in place. validateData or
        /// tryRemoveAlgorithm and tryRemoveProfile prune those separately.
        /// </summary>
        public void removeCertificateAllSystems(string certificate_id)
        {
            foreach (IPGSystem system in IPGSystems)
            {
                system.CertificateIDs.Remove(certificate_id);
            }
            this.saveToJSON();
        }

        //Algorithms
        public HashSet<string> getAlgorithmsInSystem(string system_id)
        {
            foreach (IPGSystem system in IPGSystems)
            {
                if (system.ID.Equals(system_id))
                {
                    return system.AlgorithmIDs;
                }
            }
            return new HashSet<string>();
        }

        //System by algorithm
        public List<string> getSystemsForAlgorithm(string algorithm_id)
        {
            // Returns system IDs, whereas getSystemNamesForAlgorithm below returns names.
            List<string> system_ids = new List<string>();

            foreach (IPGSystem system in IPGSystems)
            {
                if (system.AlgorithmIDs.Contains(algorithm_id))
                {
                    system_ids.Add(system.ID);
                }
            }

            return system_ids;
        }

        public List<string> getSystemNamesForAlgorithm(string algorithm_id)
        {
            List<string> system_names = new List<string>();

            foreach (IPGSystem system in IPGSystems)
            {
                if (system.AlgorithmIDs.Contains(algorithm_id))
                {
                    system_names.Add(system.Name);
                }
            }

            return system_names;
        }

        //Add algotithm
        public void addAlgorithmToSystem(string system_id, string algorithm_id)
        {
            foreach (IPGSystem system in IPGSystems)
            {
                if (system.ID.Equals(system_id))
                {
                    system.AlgorithmIDs.Add(algorithm_id);
                    saveToJSON();
                    break;
                }
            }
        }

        //Remove algorithm
        public void tryRemoveAlgorithm(string cert_id, string algorithm_id)
        {
            // Checks every system containing cert_id, and cert_id itself counts in the check. The
            // algorithm is dropped only if no certificate in that system, cert_id included, still
            // has it, so cert_id must lose the algorithm before this call or the algorithm stays.
            // Each system changed causes its own save.
            foreach (IPGSystem system in IPGSystems)
            {
                if (system.CertificateIDs.Contains(cert_id))
                {
                    bool algorithm_unused = true;
                    foreach (string certificate_id in system.CertificateIDs)
                    {
                        BuddyCertificate bCert = CertificateCollection.Instance.getCertificate(certificate_id);

                        if (bCert != null && bCert.hasAlgorithm(algorithm_id))
                        {
                            algorithm_unused = false;
                            break;
                        }
                    }
                    if (algorithm_unused)
                    {
                        system.AlgorithmIDs.Remove(algorithm_id);
                        saveToJSON();
                    }
                }
            }
        }

        //Profiles
        public HashSet<string> getProfilesInSystem(string system_id)
        {
            foreach (IPGSystem system in IPGSystems)
            {
                if (system.ID.Equals(system_id))
                {
                    return system.ProfileIDs;
                }
            }
            return new HashSet<string>();
        }

        /// <summary>
        /// Returns only the first system that lists the profile, or null when none does.
        /// </summary>
        public IPGSystem getSystemForProfile(string profile_id)
        {
            foreach (IPGSystem system in IPGSystems)
            {
                if (system.ProfileIDs.Contains(profile_id))
                {
                    return system;
                }
            }
            return null;
        }

        //Add profiles
        public void addProfileToSystem(string system_id, string profile_id)
        {
            foreach (IPGSystem system in IPGSystems)
            {
                if (system.ID.Equals(system_id))
                {
                    system.ProfileIDs.Add(profile_id);
                    saveToJSON();
                    break;
                }
            }
        }

        //Remove profile
        public void tryRemoveProfile(string cert_id, string profile_id)
        {
            // Unlike tryRemoveAlgorithm, the check skips cert_id itself. Example: a system holds
            // certificates A and B and profile P is being removed from A. P stays if B lists it
            // and is dropped otherwise, whatever A still lists. Each system changed is saved.
            foreach (IPGSystem system in IPGSystems)
            {
                if(system.CertificateIDs.Contains(cert_id))
                {
                    bool profile_unused = true;
                    foreach (string certificate_id in system.CertificateIDs)
                    {
                        if (!cert_id.Equals(certificate_id))
                        {
                            BuddyCertificate bCert = CertificateCollection.Instance.getCertificate(certificate_id);

                            if (bCert != null && bCert.ProfileIDs.Contains(profile_id))
                            {
                                profile_unused = false;
                                break;
                            }
                        }
                    }
                    if (profile_unused)
                    {
                        system.ProfileIDs.Remove(profile_id);
                        saveToJSON();
                    }
                }
            }
        }

    }
}
