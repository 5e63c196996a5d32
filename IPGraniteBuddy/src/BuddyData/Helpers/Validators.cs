using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace BuddyData.Helpers
{
    /// <summary>
    /// Checks of the addresses that a user or a management system gives for gateways and proxies.
    /// </summary>
    public static class Validators
    {
        private static readonly Regex IPv4 = new Regex(@"^((25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)$");
        /// <summary>
        /// One label of 1 to 63 characters that does not start or end with a hyphen.
        /// </summary>
        private static readonly Regex HostLabel = new Regex(@"^[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?$");

        /// <summary>
        /// A host name (RFC 1123): dot-separated labels of letters, digits and inner hyphens, whose last label is not a number.
        /// </summary>
        public static bool IsValidFQDN(string address)
        {
            if (string.IsNullOrEmpty(address) || address.Length > 253)
            {
                return false;
            }

            string[] labels = address.Split('.');
            return labels.All(label => HostLabel.IsMatch(label)) && !labels.Last().All(char.IsDigit);
        }

        /// <summary>
        /// An IPv4 address in dotted-quad form, or an IPv6 address.
        /// </summary>
        public static bool IsValidIP(string address)
        {
            IPAddress ip;
            if (string.IsNullOrEmpty(address))
            {
                return false;
            }
            // IPv4 is accepted only in dotted-quad form; TryParse is used only for IPv6.
            return IPv4.IsMatch(address) ||
                   (address.Contains(":") && IPAddress.TryParse(address, out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6);
        }

        /// <summary>
        /// A proxy's host name or address, without scheme or port: it is handed to the tunnel as it is.
        /// </summary>
        public static bool IsValidProxyAddress(string address)
        {
            return IsValidFQDN(address) || IsValidIP(address);
        }
    }
}
