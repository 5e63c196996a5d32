using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Properties = BuddyUI.Properties;

namespace BuddyOperation
{
    /// <summary>
    /// The client's files and folders, network probes and small system helpers.
    /// </summary>
    /// <remarks>
    /// Every file lives in the user's application data folder: the service deletes the files it finds in
    /// its own ProgramData folder when a connection closes.
    /// </remarks>
    static class UtilityFunctions
    {
        #region Paths
        private static string getFolder(params string[] folders)
        {
            // This is the application's folder under the roaming application data, with the given
            // subfolders appended. CreateDirectory does nothing when the folder exists, so every
            // path getter also makes sure its folder is there.
            string path = Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norrivan", "IP-Granite Buddy" }.Concat(folders).ToArray());
            Directory.CreateDirectory(path);
            return path;
        }

        public static string GetAlgorithmsPath() { return getFolder("Algorithms"); }

        /// <summary>
        /// Only the folder is created here, never the file itself.
        /// </summary>
        public static string GetAlgorithmXMLPath() { return Path.Combine(getFolder(), "CustomAlgorithms.xml"); }

        public static string GetTempPath() { return getFolder("Temp"); }

        public static string GetProfileXMLPath() { return Path.Combine(getFolder(), "Profiles.xml"); }

        public static string GetIPGSystemJSONPath() { return Path.Combine(getFolder(), "IPGSystems.json"); }

        public static string GetLogsPath() { return getFolder("Logs"); }

        public static string GetAppLogPath() { return Path.Combine(GetLogsPath(), "IP-Granite Buddy.log"); }

        public static string GetUpdatePath() { return Path.Combine(getFolder("Update"), "IP-Granite Buddy.msi"); }

        public static string GetOldCertificatePath() { return Path.Combine(getFolder(), "Buddy.pfx"); }

        public static string GetCertificatesPath() { return getFolder("Certificates"); }

        public static string GetCSRPath() { return getFolder("CSRs"); }

        public static string GetTrustAnchorsPath() { return getFolder("TrustAnchors"); }

        /// <summary>
        /// This is best effort: items in use stay behind. Only the top level is enumerated, and
        /// subfolders are deleted with their contents.
        /// </summary>
        public static void CleanupTempPath()
        {
            DirectoryInfo temp = new DirectoryInfo(GetTempPath());
            foreach (FileSystemInfo item in temp.EnumerateFileSystemInfos())
            {
                try
                {
                    if (item is DirectoryInfo)
                        ((DirectoryInfo)item).Delete(true);
                    else
                        item.Delete();
                }
                catch
                { }
            }
        }
        #endregion

        #region Network
        /// <summary>
        /// Whether a TCP connection to the host and port can be opened within five seconds.
        /// </summary>
        public static bool IsTcpPortOpen(string host, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    Task connect = client.ConnectAsync(host, port);
                    // Wait returns false after five seconds and the using then drops the pending
                    // connect. A refused connection or an unknown host throws from Wait and ends
                    // in the catch.
                    return connect.Wait(5000) && client.Connected;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Whether an OpenVPN server answers on the UDP port: it is sent a client's hard reset
        /// (P_CONTROL_HARD_RESET_CLIENT_V2) and must answer with a server's (P_CONTROL_HARD_RESET_SERVER_V2).
        /// </summary>
        public static bool IsOpenVpnUdpPortOpen(string host, int port, int timeout_ms)
        {
            // The opcode sits in the top five bits of the first byte and the key id in the low
            // three: 7 << 3 = 56, key id 0.
            const byte HardResetClientV2 = 7, HardResetServerV2 = 8;

            try
            {
                using (UdpClient client = new UdpClient())
                {
                    client.Client.ReceiveTimeout = timeout_ms;
                    // Connecting a UDP socket sends nothing. It fixes the peer for Send and
                    // Receive.
                    client.Connect(host, port);

                    // opcode and key id, session id, no acknowledgements, packet id 0
                    byte[] reset = new byte[14];
                    reset[0] = HardResetClientV2 << 3;
                    using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                        random.GetBytes(reset, 1, 8);
                    client.Send(reset, reset.Length);

                    IPEndPoint server = null;
                    // A silent server makes Receive throw after timeout_ms, which gives false.
                    byte[] answer = client.Receive(ref server);
                    // Only the opcode of the first byte is checked: 8 << 3 = 64 to 71 passes.
                    return answer.Length > 0 && (answer[0] >> 3) == HardResetServerV2;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The system proxy that a connection to the destination host goes through.
        /// </summary>
        /// <returns>false when the destination is reached directly.</returns>
        public static bool GetProxy(string destination, out string proxyAddress, out int proxyPort)
        {
            proxyAddress = string.Empty;
            proxyPort = 0;

            // The destination is a host or host:port. The http scheme only serves to ask the
            // system proxy, and a destination that does not form a URI throws here.
            Uri target = new Uri("http://" + destination);
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            Uri proxyUri = proxy.GetProxy(target);
            // For a direct connection GetProxy hands back the target itself, which is why it is
            // compared with the target.
            if (proxy.IsBypassed(target) || proxyUri == null || proxyUri == target)
            {
                Logging.AppLogInformation(String.Format(Properties.Resources.logProxyBypass, destination));
                return false;
            }

            Logging.AppLogInformation(String.Format(Properties.Resources.logProxyUri, proxyUri));
            proxyAddress = proxyUri.Host;
            proxyPort = proxyUri.Port;
            return true;
        }
        #endregion

        #region System
        /// <summary>
        /// The name of the operating system, as Windows gives it.
        /// </summary>
        public static string GetOSString()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                {
                    // Only the first result is used.
                    foreach (ManagementObject os in searcher.Get())
                        return os["Caption"].ToString().Trim();
                }
            }
            catch
            { }
            // This is the fallback when the query fails or yields nothing.
            return Environment.OSVersion.ToString();
        }

        /// <summary>
        /// A random string of letters and digits, fit for a file name.
        /// </summary>
        public static string generateRandomStr(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            byte[] bytes = new byte[length];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            // Each random byte picks chars[b % 62]: byte 200 gives 200 % 62 = 14, which is 'O'. A
            // length of 0 gives an empty string.
            return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
        }

        internal static class NativeMethods
        {
            /// <summary>
            /// The message that a second start broadcasts to bring the running client's window up.
            /// </summary>
            public static readonly int WM_POPUPBUDDY = RegisterWindowMessage("WM_POPUPBUDDY");

            /// <summary>
            /// The window handle that sends a message to every top-level window.
            /// </summary>
            public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            private static extern int RegisterWindowMessage(string message);

            /// <summary>
            /// PostMessage queues the message and returns without waiting for the receivers.
            /// </summary>
            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);
        }
        #endregion
    }
}
