using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;
using BuddyOperation;
using System.Reflection;
using Newtonsoft.Json;

namespace BuddyData
{
    /// <summary>
    /// A set of profiles whose membership goes by ProfileID through Profile.Equals. Adding a
    /// profile with an ID already present leaves the existing one in place.
    /// </summary>
    public class ProfileCollection
    {
        [JsonProperty]
        HashSet<Profile> Profiles;

        public enum ProfileErrors
        {
            LoadXML,
        };
        List<ProfileErrors> ErrorList = new List<ProfileErrors>();

        /// <summary>
        /// Creates a new Profile Collection
        /// </summary>
        public ProfileCollection()
        {
            Profiles = new HashSet<Profile>();
        }

        /// <summary>
        /// Creates a new Profile Collection with the Certificate ID. Used for future functionality.
        /// </summary>
        /// <param name="cert_id"></param>
        public ProfileCollection(string cert_id)
        {
            Profiles = new HashSet<Profile>();
        }

        /// <summary>
        /// Creates a new Profile Collection with the all profiles if no profile list is passed in, or a filtered list of profiles.
        /// </summary>
        /// <param name="profileIDs"></param>
        public ProfileCollection(List<string> profileIDs)
        {
            Profiles = new HashSet<Profile>();
            // On any load failure the collection is left empty rather than partly filled, and a
            // LoadXML error is queued for processErrorList.
            try
            {
                loadFromXML(profileIDs);
            }
            catch (Exception exp)
            {
                Profiles.Clear();
                ErrorList.Add(ProfileErrors.LoadXML);
                Logging.AppLogError("Profile settings error - please check profiles.");
                Logging.EventLogError(MethodBase.GetCurrentMethod().DeclaringType.ToString(), "Profile settings error - please check profiles.\n\n" + MethodBase.GetCurrentMethod().ToString(), exp.Message + "\n" + exp.StackTrace);
            }
        }

        private string getProfileXMLSafePath()
        {
            // A missing file is created with an empty Profiles root, so a first run loads no
            // profiles instead of failing.
            string prof_xml = UtilityFunctions.GetProfileXMLPath();

            if (!File.Exists(prof_xml))
            {
                XDocument default_doc = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XComment("IP-Granite Buddy profile list - do not modify!"),
                    new XElement("Profiles")
                    );
                default_doc.Save(prof_xml);
            }

            return prof_xml;
        }

        private void loadFromXML(List<string> profileIDs)
        {
            XDocument profiles_doc = XDocument.Load(getProfileXMLSafePath());
            XElement root;

            root = profiles_doc.Element("Profiles");
            foreach (XElement profile_element in root.Elements())
            {
                //Create Profile
                XElement element = profile_element;
                Profile prof;
                string systemID;
                // Every element is parsed, even one the filter will skip, so one malformed profile
                // anywhere fails the whole load.
                prof = new Profile(ref element, out systemID);

                //Only load profile needed otherwise all of the profiles and devices will load first
                if (profileIDs != null && profileIDs.Count > 0)
                {
                    foreach (string id in profileIDs)
                    {
                        // Ordinal, case-sensitive match against the requested IDs.
                        if (id.Equals(prof.ProfileID))
                        {
                            Profiles.Add(prof);
                            IPGSystemCollection.Instance.addProfileToSystem(systemID, prof.ProfileID);
                            break;
                        }
                    }
                }
                else
                {
                    // If the XML repeats an ID, the set keeps the first profile, but the system
                    // registration still runs again for that ID.
                    Profiles.Add(prof);
                    IPGSystemCollection.Instance.addProfileToSystem(systemID, prof.ProfileID);
                }
            }
        }

        /// <summary>
        /// Removes all errors of the given type from the error list
        /// </summary>
        /// <param name="error_type"></param>
        /// <returns>true if any error of the type was present</returns>
        public bool processErrorList(ProfileErrors error_type)
        {
            if (ErrorList.RemoveAll(e => e == error_type) > 0)
            {
                return true;
            }
            return false;
        }

        public HashSet<Profile>.Enumerator GetEnumerator()
        {
            return Profiles.GetEnumerator();
        }

        public List<Profile> getOrderedList()
        {
            return Profiles.OrderBy(i => i).ToList(); //use the IComparable interface from Profile
        }

        /// <summary>
        /// Gets the number of profiles in the collection
        /// </summary>
        /// <returns></returns>
        public int count()
        {
            return Profiles.Count;
        }

        /// <summary>
        /// Gets a profile from the collection by ID
        /// </summary>
        /// <param name="profile_id"></param>
        /// <returns></returns>
        public Profile getProfile(string profile_id)
        {
            // Returns null when the ID is unknown. getConnectionToken throws in the same case
            // instead.
            Profile prof = null;

            foreach (Profile p in Profiles)
            {
                if (p.ProfileID.Equals(profile_id))
                {
                    prof = p;
                    break;
                }
            }

            return prof;
        }

        /// <summary>
        /// Gets all conncetion tokens for all the profiles in the collection.
        /// </summary>
        /// <returns></returns>
        public HashSet<ConnectionToken> getConnectionTokens()
        {
            HashSet<ConnectionToken> connection_tokens = new HashSet<ConnectionToken>();

            foreach (Profile p in Profiles)
            {
                connection_tokens.Add(p.getConnectionToken());
            }

            return connection_tokens;
        }

        /// <summary>
        /// Gets the connection token for a certain profile by profile ID
        /// </summary>
        /// <param name="profile_id"></param>
        /// <returns></returns>
        public ConnectionToken getConnectionToken(string profile_id)
        {
            foreach (Profile p in Profiles)
            {
                if (p.ProfileID.Equals(profile_id))
                {
                    return p.getConnectionToken();
                }
            }

            throw new ConnectionTokenException("No token with the required profile ID");
        }

        /// <summary>
        /// Checks if a profile's last upate time is in the collection is older than the time given
        /// </summary>
        /// <param name="profile_id_pair">profile id, timestamp</param>
        /// <returns></returns>
        public bool isNewer(KeyValuePair<string, DateTime> profile_id_pair)
        {
            // True when the ID is unknown here, or the stored copy's LastUpdateUTC is earlier than
            // the given time. An equal time counts as not newer.
            Profile p = getProfile(profile_id_pair.Key);

            /* Profile ID match */
            if (p != null)
            {
                /* Last update comparison */
                if (DateTime.Compare(p.LastUpdateUTC, profile_id_pair.Value) >= 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Adds a new profile to the collection.
        /// </summary>
        /// <param name="prof"></param>
        public void add(Profile prof)
        {
            Profiles.Add(prof);
        }

        /// <summary>
        /// Removes a profile from the collection
        /// </summary>
        /// <param name="prof"></param>
        /// <returns></returns>
        public bool remove(Profile prof)
        {
            if (this.Profiles.Contains(prof))
            {
                Profiles.Remove(prof);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes a profile from the collection by ID
        /// </summary>
        /// <param name="profile_id"></param>
        /// <returns></returns>
        public bool remove(string profile_id)
        {
            foreach (Profile p in this.Profiles)
            {
                if (p.ProfileID.Equals(profile_id))
                {
                    // Returning at once leaves the enumeration before the set changes; carrying on
                    // with the loop after Remove would throw.
                    return remove(p);
                }
            }

            return false;
        }


        /// <summary>
        /// Lists profiles to drop after central management sent its profile list. new_profile_count
        /// is the number of profiles about to be added from that list.
        /// </summary>
        public List<Profile> generateProfileRemoveList(List<KeyValuePair<string, DateTime>> profile_id_pairs, Profile connected_profile, DateTime last_update, int new_profile_count)
        {
            List<Profile> removeList = new List<Profile>();

            bool findprofile = false;

            IPGSystem connected_system = IPGSystemCollection.Instance.getSystemForProfile(connected_profile.ProfileID);

            /* Find profiles not listed by remote and remove */
            foreach (Profile prof in Profiles)
            {
                findprofile = false;

                foreach (KeyValuePair<string, DateTime> pair in profile_id_pairs)
                {
                    if (prof.ProfileID.Equals(pair.Key))
                    {
                        findprofile = true;
                        break;
                    }
                }

                IPGSystem curr_system = IPGSystemCollection.Instance.getSystemForProfile(prof.ProfileID);

                /* Not in the list but exist localy - remote booted us */
                if (!findprofile && prof.RemoteProfile && curr_system.Equals(connected_system) && DateTime.Compare(prof.LastUpdateUTC, last_update) < 0 && Profiles.Count + new_profile_count > 1)
                {
                    removeList.Add(prof);
                }
            }

            /* Notify user or not */
            if (!connected_profile.RemoteProfile)
            {
                if (removeList.Count < (Profiles.Count - 1) || new_profile_count > 0)
                {
                    removeList.Add(connected_profile);
                }
            }

            return removeList;
        }

        public bool removeProfiles(IEnumerable<Profile> remove_profiles)
        {
            bool removed_profile = false;
            // True if at least one given profile was present and removed; unknown profiles are
            // ignored.
            foreach (Profile prof in remove_profiles)
            {
                if (remove(prof))
                {
                    removed_profile = true;
                }
            }
            return removed_profile;
        }

        /// <summary>
        /// Names come out in set order, not sorted.
        /// </summary>
        public string GetProfilesString()
        {
            List<string> prof_names = new List<string>();

            foreach (Profile p in this.Profiles)
            {
                prof_names.Add(p.Name);
            }

            return String.Join(", ", prof_names);
        }

        public List<string> GetProfileIDs()
        {
            List<string> profileIds = new List<string>();

            foreach (Profile p in this.Profiles)
            {
                profileIds.Add(p.ProfileID);
            }

            return profileIds;
        }

        /// <summary>
        /// Check if a profile exists in the collection
        /// </summary>
        /// <param name="profile"></param>
        /// <returns></returns>
        public bool Contains(Profile profile)
        {
            foreach (Profile p in this.Profiles)
            {
                if (p.Equals(profile))
                {
                    return true;
                }
            }

            return false;
        }

        public string printProfileInfoRtf(Profile prof, bool certificate_info_append)
        {
            // This header opens an RTF group that only the final "\line}" closes. With
            // certificate_info_append set, the group is left open for the caller to append to and
            // close.
            StringBuilder sb = new StringBuilder(@"{\rtf1\ansi{\colortbl;\red0\green0\blue0;\red255\green0\blue0;\red128\green128\blue0;}\fs18\cf1");

            // A null profile gives an empty string. A profile whose ID is not in the collection
            // throws.
            if (prof == null)
                return string.Empty;

            if (!this.getOrderedList().Contains(prof))
                throw new ApplicationException("Supplied profile does not exist in ProfileStore");

            //Intro
            sb.Append(@"\b Profile Details:\b0 \line ");

            //Name
            if (!string.IsNullOrEmpty(prof.Name))
                sb.AppendFormat("{0,-34}\\tab {1}\\line ", "Name", prof.Name);

            //Description
            if (!string.IsNullOrEmpty(prof.Description))
                sb.AppendFormat("{0,-34}\\tab {1}\\line ", "Description", prof.Description);

            //Type of Profile
            if (prof.RemoteProfile)
            {
                // When no system is found, the text ends after "by ".
                sb.AppendFormat("{0,-40}\\tab {1}\\line ", "Type", "Managed remotely by " + IPGSystemCollection.Instance.getSystemForProfile(prof.ProfileID)?.ToString());
            }
            else
            {
                sb.AppendFormat("{0,-40}\\tab {1}\\line ", "Type", "Locally created");
            }

            // Plural when there is more than one connection across all devices.
            sb.Append(@"\line \b Connection Point" + (prof.getOrderedConnections().Count > 1 ? "s" : "") + @":\b0 \line ");

            //Connectionpoints
            foreach (Device device in prof.Devices)
            {
                if (device.Connections.Count > 0)
                {
                    // Device names appear only for remote profiles, and never the "Unknown"
                    // placeholder the XML reader gives to nameless devices.
                    if (prof.RemoteProfile && !device.Name.Equals("Unknown"))
                    {
                        sb.Append(device.Name + " \\line ");
                    }
                    foreach (Connection con in device.Connections)
                    {
                        sb.AppendFormat("{0,-4} {1,-6} {2,5} {3,5} \\tab \\line  ", " ", con.GatewayAddress + ",", con.Protocol.ToString() + ",", con.PortString);
                    }
                }
            }
            if (!certificate_info_append)
            {
                sb.Append("\\line}");
            }

            return sb.ToString();
        }
    }
}
