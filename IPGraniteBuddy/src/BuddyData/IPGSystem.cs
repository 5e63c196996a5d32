/*
 * Represents one system by ID and name, with the sets of certificate, algorithm and profile IDs it
 * offers. Connection tokens come from CertificateCollection.Instance for certificate and profile
 * ID pairs, and each token returned is linked back to this system. Equality and hashing use ID
 * alone, so two instances with the same ID but different names or sets count as equal.
 */
using System;
using System.Collections.Generic;

using BuddyData.Helpers;
using BuddyOperation;
using BuddyData.PKI;

namespace BuddyData
{
    [Serializable]
    public class IPGSystem
    {
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public HashSet<string> CertificateIDs { get; set; }
        public HashSet<string> AlgorithmIDs { get; set; }
        public HashSet<string> ProfileIDs { get; set; }
        public DateTime LastUpdateUTC { get; set; }

        /// <summary>
        /// Leaves LastUpdateUTC at DateTime.MinValue, unlike the other constructors.
        /// </summary>
        public IPGSystem()
        {
            CertificateIDs = new HashSet<string>();
            AlgorithmIDs = new HashSet<string>();
            ProfileIDs = new HashSet<string>();
        }

        public IPGSystem(string id, string name)
        {
            ID = id;
            Name = name;
            LastUpdateUTC = DateTime.UtcNow;
            CertificateIDs = new HashSet<string>();
            AlgorithmIDs = new HashSet<string>();
            ProfileIDs = new HashSet<string>();
        }

        public IPGSystem(string id, string name, DateTime lastUpdate)
        {
            ID = id;
            Name = name;
            LastUpdateUTC = lastUpdate;
            CertificateIDs = new HashSet<string>();
            AlgorithmIDs = new HashSet<string>();
            ProfileIDs = new HashSet<string>();
        }

        /// <summary>
        /// Tries every certificate ID against every profile ID, so 2 certificates and 3 profiles
        /// give up to 6 lookups. Pairs that throw ConnectionTokenException are skipped, and the
        /// HashSet merges tokens that compare equal.
        /// </summary>
        public HashSet<ConnectionToken> GetConnectionTokens()
        {
            HashSet<ConnectionToken> tokens = new HashSet<ConnectionToken>();
            foreach (string certId in CertificateIDs)
            {
                foreach (string profId in ProfileIDs)
                {
                    try
                    {
                        var token = CertificateCollection.Instance.getConnectionToken(certId, profId);
                        token.System = this;
                        tokens.Add(token);
                    }
                    catch (ConnectionTokenException)
                    {
                    }
                }
            }

            return tokens;
        }



        public ConnectionToken GetConnectionToken(string certificate_id, string profile_id)
        {
            // Only the certificate ID is checked against this system, and the profile ID is passed
            // on unchecked. An unknown certificate gives null. Any failed lookup gives an empty
            // token that carries just this system, and isUsable reports it as false.
            if (CertificateIDs.Contains(certificate_id))
            {
                ConnectionToken token;
                try
                {
                    token = CertificateCollection.Instance.getConnectionToken(certificate_id, profile_id);
                }
                catch
                {
                    token = new ConnectionToken();
                }
                token.System = this;
                return token;
            }

            return null;
        }

        public override bool Equals(object obj)
        {
            try
            {
                if (obj == null || obj.GetType() != typeof(IPGSystem))
                {
                    return false;
                }

                var system = (IPGSystem)obj;
                return ID.Equals(system.ID);
            }
            catch
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
