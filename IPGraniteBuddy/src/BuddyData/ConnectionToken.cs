/*
 * Groups a system, a certificate and a profile into one connectable choice. isUsable needs only
 * the certificate and profile, which is enough for a log path and display text, while isComplete
 * also needs the system. Equality compares all three parts.
 */
using System.IO;
using BuddyData.PKI;
using BuddyOperation;

namespace BuddyData
{

    public class ConnectionToken
    {
        public IPGSystem System { get; set; }
        public BuddyCertificate Certificate { get; set; }
        public Profile Profile { get; set; }


        public bool isComplete()
        {
            if(System != null && Certificate != null && Profile != null)
            {
                return true;
            }
            
            return false;
        }

        public bool isUsable()
        {
            if (Certificate != null && Profile != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Missing parts become null entries. The tuple uses the same system, certificate, profile
        /// order as BuddySettings.LastConnectedTokenIDs.
        /// </summary>
        public System.Tuple<string, string, string> getTokenIDs()
        {
            return new System.Tuple<string, string, string>(System?.ID, Certificate?.CertID, Profile?.ProfileID);
        }

        public string getLogPath()
        {
            // Example: profile name "P", certificate display name "C" and profile ID "7" give
            // "P_C_7.log" under the logs folder.
            if (isUsable())
            {
                return Path.Combine(UtilityFunctions.GetLogsPath(),
                                string.Format("{0}_{1}_{2}.log", Profile.Name, Certificate.DisplayName, Profile.ProfileID));
            }
            return string.Empty;
        }

        public string getOldLogPath()
        {
            // Requires Profile to be set. The name leaves out the certificate, so the same profile
            // gives "P_7.log".
            return Path.Combine(UtilityFunctions.GetLogsPath(),
                                string.Format("{0}_{1}.log", Profile.Name, Profile.ProfileID));
        }

        public override string ToString()
        {
            if (!isUsable())
            {
                return "Unusable Connection";
            }

            if (System == null)
            {
                return Profile?.ToString() + " (Unknown System:" + Certificate.ToString() + ")";
            }
            return Profile.ToString() + " (" + System?.ToString() + ": " + Certificate.ToString() + ")";
        }

        public string printTokenInfoRtf()
        {                
            return CertificateCollection.Instance.printTokenInfoRtf(Certificate, Profile);
        }

        public override bool Equals(object obj)
        {
            try
            {
                // Requires the exact type, so instances of a subclass never compare equal.
                if (obj == null || obj.GetType() != typeof(ConnectionToken))
                {
                    return false;
                }

                var token = (ConnectionToken)obj;
                return object.Equals(Profile, token.Profile) && object.Equals(System, token.System) && object.Equals(Certificate, token.Certificate);
            }
            catch
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return Profile?.GetHashCode() ?? 0;   // equal tokens hold equal profiles
        }


    } 

}
