using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace BuddyData
{
    /// <summary>
    /// A connection profile: the gateways to try, on their devices, in order of priority.
    /// </summary>
    /// <remarks>
    /// A profile is persisted as JSON inside its certificate, and comes as JSON from central management,
    /// whose lists name its ID "ID". Profiles of older versions come from the legacy profiles XML.
    /// </remarks>
    public class Profile : IComparable<Profile>, IComparable
    {
        /// <summary>
        /// Serialized as "ID", the name central management's profile JSON uses. A profile read
        /// without an ID keeps the GUID generated here.
        /// </summary>
        [JsonProperty("ID")]
        public string ProfileID { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Name and Description are never null: a null is stored as an empty string, so comparison,
        /// ToString and RTF output can use them directly.
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value ?? string.Empty; }
        }

        public string Description
        {
            get { return description; }
            set { description = value ?? string.Empty; }
        }

        public bool RemoteProfile { get; set; }

        public DateTime LastUpdateUTC { get; set; } = DateTime.UtcNow;

        public List<Device> Devices { get; set; } = new List<Device>();

        private string name = string.Empty;
        private string description = string.Empty;

        /// <summary>
        /// Creates a new local profile with its own ID
        /// </summary>
        public Profile()
        {
        }

        /// <summary>
        /// Creates a new local profile with its own ID and a copy of the other profile's connections
        /// </summary>
        /// <param name="cloned_profile"></param>
        public Profile(Profile cloned_profile)
        {
            // The copy gets its own new ID, the current LastUpdateUTC and RemoteProfile false.
            // Only device names and connections carry over, with new Connection objects built from
            // the source's.
            Name = cloned_profile.Name;
            Description = cloned_profile.Description;
            Devices = cloned_profile.Devices.Select(device => new Device(device.Name)
            {
                Connections = device.Connections.Select(conn => new Connection(conn)).ToList()
            }).ToList();
        }

        /// <summary>
        /// Reads a profile of the legacy profiles XML:
        /// &lt;Profile ID SystemID Name Description Remote LastUpdateUTC&gt;&lt;Device Name&gt;&lt;Connection GatewayAddress Protocol Port Priority/&gt;
        /// </summary>
        /// <param name="element">the profile's element</param>
        /// <param name="systemID">the IP-Granite system the profile belongs to (empty for the local system)</param>
        public Profile(ref XElement element, out string systemID)
        {
            // A missing ID or LastUpdateUTC keeps the generated default. A missing Remote means a
            // local profile, and a missing Priority means 0, which sorts first.
            ProfileID = (string)element.Attribute("ID") ?? ProfileID;
            systemID = (string)element.Attribute("SystemID") ?? string.Empty;
            Name = (string)element.Attribute("Name");
            Description = (string)element.Attribute("Description");
            RemoteProfile = (bool?)element.Attribute("Remote") ?? false;
            LastUpdateUTC = (DateTime?)element.Attribute("LastUpdateUTC") ?? LastUpdateUTC;

            foreach (XElement device in element.Elements("Device"))
            {
                Devices.Add(new Device((string)device.Attribute("Name") ?? "Unknown")
                {
                    Connections = device.Elements("Connection").Select(conn => new Connection()
                    {
                        GatewayAddress = (string)conn.Attribute("GatewayAddress"),
                        Protocol = (Connection.Protocols)Enum.Parse(typeof(Connection.Protocols), (string)conn.Attribute("Protocol"), true),
                        Port = (Connection.Ports)Enum.Parse(typeof(Connection.Ports), "p" + (string)conn.Attribute("Port")),
                        Priority = (int?)conn.Attribute("Priority") ?? 0
                    }).ToList()
                });
            }
        }

        /// <summary>
        /// All connections of the profile, by ascending priority; connections of equal priority keep their order.
        /// </summary>
        /// <remarks>The service's connection index counts in this list.</remarks>
        public List<Connection> getOrderedConnections()
        {
            return Devices.SelectMany(device => device.Connections).OrderBy(conn => conn.Priority).ToList();
        }

        /// <summary>
        /// The token of this profile with its IP-Granite system; its certificate is filled in by the certificate's collection.
        /// </summary>
        public ConnectionToken getConnectionToken()
        {
            return new ConnectionToken()
            {
                Profile = this,
                System = IPGSystemCollection.Instance.getSystemForProfile(ProfileID)
            };
        }

        /// <summary>
        /// Orders by name, case-insensitive, then by ID, ordinal, so profiles with the same name
        /// still get a fixed order. A null other sorts first.
        /// </summary>
        public int CompareTo(Profile other)
        {
            int order = string.Compare(Name, other?.Name, StringComparison.OrdinalIgnoreCase);
            return order != 0 ? order : string.CompareOrdinal(ProfileID, other?.ProfileID);
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as Profile);
        }

        /// <summary>
        /// Identity is the ID alone, compared ordinally. HashSet&lt;Profile&gt; relies on this
        /// together with GetHashCode, so a profile's ID must not change while it is in a set.
        /// </summary>
        public override bool Equals(object obj)
        {
            Profile other = obj as Profile;
            return other != null && string.Equals(ProfileID, other.ProfileID, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return ProfileID?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
