using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BuddyData;
using BuddyData.Algorithms;
using BuddyData.Helpers;
using BuddyOperation;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.TeleTrust;
using Xunit;

namespace IPGraniteBuddy.Tests
{
    public class DataModelTests
    {
        [Fact]
        public void AddressesAreValidatedAsHostNamesAndIPs()
        {
            foreach (string good in new[] { "vpn.example.com", "gw-1.example", "vpn" })
                Assert.True(Validators.IsValidFQDN(good), good);
            // These cover a leading hyphen, an empty label, an underscore, an IP that is not a
            // host name, and a 64-character label, one over the 63-character label limit.
            foreach (string bad in new[] { null, "", "-vpn.example.com", "vpn..example", "vpn_1.example", "1.2.3.400", new string('a', 64) + ".com" })
                Assert.False(Validators.IsValidFQDN(bad), bad);

            foreach (string good in new[] { "192.168.1.10", "10.0.0.1", "fd00::1" })
                Assert.True(Validators.IsValidIP(good), good);
            // Short forms such as "1" and "1.2" must fail, though IPAddress.TryParse accepts them.
            foreach (string bad in new[] { null, "1", "1.2", "256.1.1.1", "1.2.3.4.5", "vpn.example.com" })
                Assert.False(Validators.IsValidIP(bad), bad);

            Assert.True(Validators.IsValidProxyAddress("proxy.example.com"));
            Assert.True(Validators.IsValidProxyAddress("10.0.0.8"));
            // A proxy address is a bare host or IP, with no scheme or port.
            Assert.False(Validators.IsValidProxyAddress("http://proxy.example.com:8080"));
        }

        private static Profile profileWithTwoDevices()
        {
            Profile profile = new Profile() { Name = "Office", Description = "Head office" };
            profile.Devices.Add(new Device("Gateway A"));
            profile.Devices.Add(new Device("Gateway B"));
            profile.Devices[0].Connections.Add(new Connection() { GatewayAddress = "a.example", Priority = 2 });
            profile.Devices[0].Connections.Add(new Connection() { GatewayAddress = "b.example", Priority = 1 });
            profile.Devices[1].Connections.Add(new Connection() { GatewayAddress = "c.example", Priority = 1, Protocol = Connection.Protocols.TCP, Port = Connection.Ports.p443 });
            return profile;
        }

        [Fact]
        public void ConnectionsAreOrderedByPriorityKeepingTheirOrderAndObjects()
        {
            Profile profile = profileWithTwoDevices();

            List<Connection> ordered = profile.getOrderedConnections();

            // A lower Priority comes first, priority 1 before 2; at equal priority device order
            // decides, so b.example of the first device precedes c.example.
            Assert.Equal(new[] { "b.example", "c.example", "a.example" }, ordered.Select(conn => conn.GatewayAddress));
            // The list holds the profile's own Connection objects, not copies.
            Assert.Same(profile.Devices[1].Connections[0], ordered[1]);
        }

        [Fact]
        public void ProfileSurvivesJsonAndKeepsItsIdentity()
        {
            Profile profile = profileWithTwoDevices();

            string json = JsonConvert.SerializeObject(profile);
            Profile read = JsonConvert.DeserializeObject<Profile>(json);

            // The identity is serialized under "ID".
            Assert.Contains("\"ID\":\"" + profile.ProfileID + "\"", json);
            // Equality follows the ID, so the deserialized object equals the original.
            Assert.Equal(profile, read);
            Assert.Equal(profile.Name, read.Name);
            Assert.Equal(profile.getOrderedConnections().Select(conn => conn.GatewayAddress + conn.Protocol + conn.PortString),
                         read.getOrderedConnections().Select(conn => conn.GatewayAddress + conn.Protocol + conn.PortString));

            Profile clone = new Profile(profile);
            // The copy constructor gives a new ID, so the clone is not equal although its
            // connections match.
            Assert.NotEqual(profile, clone);
            Assert.Equal(profile.getOrderedConnections().Select(conn => conn.GatewayAddress), clone.getOrderedConnections().Select(conn => conn.GatewayAddress));
            Assert.NotEqual(new Profile().ProfileID, new Profile().ProfileID);
        }

        [Fact]
        public void LegacyXmlProfileIsRead()
        {
            XElement element = XElement.Parse(
                "<Profile ID='p1' SystemID='s1' Name='Legacy' Description='Old' Remote='true' LastUpdateUTC='2020-01-02T03:04:05Z'>" +
                "<Device Name='Unknown'><Connection GatewayAddress='10.1.1.1' Protocol='TCP' Port='443' Priority='1'/>" +
                "<Connection GatewayAddress='vpn.example' Protocol='UDP' Port='1194' Priority='0'/></Device></Profile>");

            string systemID;
            // The system ID comes back separately because the legacy XML carries it on the profile
            // element.
            Profile profile = new Profile(ref element, out systemID);

            Assert.Equal("s1", systemID);
            Assert.Equal("p1", profile.ProfileID);
            Assert.True(profile.RemoteProfile);
            // Compared in UTC, whatever kind the value was read with.
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), profile.LastUpdateUTC.ToUniversalTime());
            // Priority 0 (vpn.example) comes before priority 1, against document order.
            Assert.Equal(new[] { "vpn.example:1194 UDP", "10.1.1.1:443 TCP" },
                         profile.getOrderedConnections().Select(conn => conn.GatewayAddress + ":" + conn.PortString + " " + conn.Protocol));
        }

        [Fact]
        public void CustomAlgorithmsAreReadPerCipherModeAndNamedFromTheCipherLog()
        {
            // This overwrites the shared algorithm XML file that the collection reads.
            new XDocument(new XElement("CustomAlgorithms",
                new XElement("CustomAlgorithm", new XAttribute("UUID", "u-1"), new XAttribute("Name", "GRANITE"), new XAttribute("Slot", "3"),
                             new XAttribute("KeyLength", "256"), new XAttribute("BinFileName", "granite.NDE"), new XAttribute("DSVersion", "3.0.0"))))
                .Save(UtilityFunctions.GetAlgorithmXMLPath());

            AlgorithmCollection algorithms = new AlgorithmCollection("cert-1");

            // One XML entry yields two algorithms, one per cipher mode.
            Assert.Equal(2, algorithms.Count());
            Assert.Equal(new[] { "GRANITE-256-CBC", "GRANITE-256-GCM" }, algorithms.getOrderedList().Select(alg => alg.ToString()).OrderBy(name => name));
            // The custom name is picked out of the cipher suite in a TLS log line, for example
            // GRANITE-256-GCM out of TLS-ECDHE-RSA-WITH-GRANITE-256-GCM-SHA384.
            Assert.Equal("GRANITE-256-GCM", algorithms.getCustomAlgorithmNameFromLogString("Control Channel: TLSv1.2, cipher TLS-ECDHE-RSA-WITH-GRANITE-256-GCM-SHA384, 2048 bit key"));
            Assert.Equal("AES-128-GCM", BuiltInAlgorithmCollection.Instance.getAlgorithmNameFromLogString("Control Channel: TLSv1.2, cipher TLS-ECDHE-RSA-WITH-AES-128-GCM-SHA256, 2048 bit key"));
            // A null log string gives null rather than an exception.
            Assert.Null(BuiltInAlgorithmCollection.Instance.getAlgorithmNameFromLogString(null));

            // An algorithm that no system holds is removed all the same
            Assert.True(algorithms.remove(algorithms.getOrderedList().Single(alg => alg.CipherMode == AlgorithmDefinitions.CipherModes.CBC)));
            Assert.Equal(new[] { "GRANITE-256-GCM" }, algorithms.getOrderedList().Select(alg => alg.ToString()));
        }

        [Fact]
        public void BrainpoolCurvesAreNamedAndIdentifiedByTheirSize()
        {
            // The bp521r1 member is expected to give the 512-bit Brainpool OID and name.
            var curves = new Dictionary<AlgorithmDefinitions.ECCurveType, Tuple<DerObjectIdentifier, string>>
            {
                { AlgorithmDefinitions.ECCurveType.bp256r1, Tuple.Create(TeleTrusTObjectIdentifiers.BrainpoolP256R1, "brainpoolp256r1") },
                { AlgorithmDefinitions.ECCurveType.bp384r1, Tuple.Create(TeleTrusTObjectIdentifiers.BrainpoolP384R1, "brainpoolp384r1") },
                { AlgorithmDefinitions.ECCurveType.bp521r1, Tuple.Create(TeleTrusTObjectIdentifiers.BrainpoolP512R1, "brainpoolp512r1") },
            };
            foreach (var curve in curves)
            {
                Assert.Equal(curve.Value.Item1, new ECCAlgorithm() { Curve = curve.Key }.GetOID());
                // The enum's type converter gives the lowercase curve name.
                Assert.Equal(curve.Value.Item2, TypeDescriptor.GetConverter(curve.Key).ConvertToString(curve.Key));
            }
        }

        [Fact]
        public void UnreadableSystemsFileIsLoggedAndKeptBesideTheNewStore()
        {
            string path = UtilityFunctions.GetIPGSystemJSONPath();
            // The singleton reads the file now, before it is broken, so only the instance created
            // below sees the broken content.
            IPGSystemCollection.Instance.getSystem(string.Empty);   // the store in use has read the file
            // The original content is kept for the restore in finally.
            string saved = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                File.WriteAllText(path, "[{\"ID\":");
                // true allows the non-public constructor, giving a second store that reads the
                // broken file.
                Activator.CreateInstance(typeof(IPGSystemCollection), true);

                // The unreadable content is kept unchanged in a .bak file beside the path.
                Assert.Equal("[{\"ID\":", File.ReadAllText(path + ".bak"));
                Assert.Contains(File.ReadAllLines(UtilityFunctions.GetAppLogPath()), line => line.Contains("ERR:  IP-Granite system settings error"));
            }
            finally
            {
                // The file is only restored if one existed before.
                if (saved != null)
                    File.WriteAllText(path, saved);
            }
        }
    }
}
