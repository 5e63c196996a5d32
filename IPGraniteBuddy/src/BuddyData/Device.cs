using System.Collections.Generic;

namespace BuddyData
{
    /// <summary>
    /// A gateway device of a profile and the connections it offers.
    /// </summary>
    public class Device
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Starts empty, not null, so connections can be added straight away.
        /// </summary>
        public List<Connection> Connections { get; set; } = new List<Connection>();

        public Device()
        {
        }

        public Device(string name)
        {
            Name = name;
        }
    }
}
