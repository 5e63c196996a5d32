using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ICSharpCode.SharpZipLib.Tar;
using RoadWarriorService.Tests;

namespace IPGraniteBuddy.Tests
{
    /// <summary>
    /// The stand-in central management (stubs/ManagementServer), serving a data folder of the test's.
    /// </summary>
    internal sealed class ManagementServer : IDisposable
    {
        /// <summary>
        /// Each server gets its own data folder, so servers never share files.
        /// </summary>
        public readonly string Folder = Path.Combine(TestData.Folder, "management-" + Guid.NewGuid().ToString("N"));
        public readonly string Address;
        private readonly Process Server;

        public ManagementServer()
        {
            Directory.CreateDirectory(Folder);
            // Port 0 picks a free port; the listener is stopped so the server process can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Address = "127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            // The Release build is chosen when the tests run from a Release output folder (forward
            // slashes, as under mono), else Debug.
            string exe = Path.Combine(ServiceFixture.Root, "stubs", "ManagementServer", "bin",
                                      AppDomain.CurrentDomain.BaseDirectory.Contains("/Release/") ? "Release" : "Debug", "net48", "ManagementServer.exe");
            // The arguments are the URL prefix, with its trailing slash, and the data folder, both
            // quoted against spaces.
            Server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" http://" + Address + "/ \"" + Folder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // This blocks until the server prints its first line; without it the first request
            // could arrive before it listens.
            Server.StandardOutput.ReadLine();   // listening
        }

        public string Write(string name, byte[] content)
        {
            string path = Path.Combine(Folder, name);
            // Names may hold subfolders such as profiles/ or algorithms/.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return path;
        }

        public string Write(string name, string content)
        {
            return Write(name, Encoding.UTF8.GetBytes(content));
        }

        /// <summary>
        /// An algorithm package in the format of stubs/ndpp, without password: its metadata and a tar holding the binary.
        /// </summary>
        public static byte[] AlgorithmPackage(string metadata, string binary_name, byte[] binary)
        {
            MemoryStream tar = new MemoryStream();
            // Disposing the tar stream writes its end blocks; MemoryStream.ToArray still works
            // after the stream is closed.
            using (TarOutputStream output = new TarOutputStream(tar, Encoding.UTF8))
            {
                TarEntry entry = TarEntry.CreateTarEntry(binary_name);
                // The size goes into the entry header, so it must be set before PutNextEntry.
                entry.Size = binary.Length;
                output.PutNextEntry(entry);
                output.Write(binary, 0, binary.Length);
                output.CloseEntry();
            }
            byte[] payload = tar.ToArray();
            byte[] meta = Encoding.UTF8.GetBytes(metadata);

            MemoryStream package = new MemoryStream();
            // BinaryWriter writes each int as 4 little-endian bytes: 4 magic + 5 ints (20) + 48 =
            // 72 bytes come before the metadata.
            BinaryWriter writer = new BinaryWriter(package);
            writer.Write(Encoding.ASCII.GetBytes("NDP1"));
            writer.Write(1);                // product: IP-Granite
            writer.Write(4);                // application: custom algorithm
            writer.Write(0);                // not encrypted
            // The two lengths let the reader split the metadata from the payload.
            writer.Write(meta.Length);
            writer.Write(payload.Length);
            writer.Write(new byte[16 + 32]); // salt and check value
            writer.Write(meta);
            writer.Write(payload);
            return package.ToArray();
        }

        public void Dispose()
        {
            // WaitForExit ensures the process has ended before the next test starts a server.
            Server.Kill();
            Server.WaitForExit();
        }
    }
}
