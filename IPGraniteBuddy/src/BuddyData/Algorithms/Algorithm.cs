using System;
using System.Xml.Linq;

using Newtonsoft.Json;

namespace BuddyData.Algorithms
{
    /// <summary>
    /// A data-channel cipher of the tunnel: a built-in one, or one mode of a custom algorithm package.
    /// </summary>
    /// <remarks>
    /// A custom algorithm package describes one algorithm that the tunnel runs in CBC and in GCM mode:
    /// both share the package's UUID and binary, so an algorithm is told apart by UUID and cipher mode.
    /// </remarks>
    public class Algorithm
    {
        /// <summary>
        /// Defaults keep ToString and Equals off null for a new instance; GetHashCode still guards
        /// a null UUID, as JSON may set one.
        /// </summary>
        public string UUID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Slot { get; set; }
        public int KeyLength { get; set; }
        public AlgorithmDefinitions.CipherModes CipherMode { get; set; }
        public bool BuiltIn { get; set; }
        public string BinFileName { get; set; } = string.Empty;
        public string DSVersion { get; set; } = string.Empty;

        /// <summary>
        /// Derived from ToString, so it isn't written to JSON.
        /// </summary>
        [JsonIgnore]
        public string DisplayName { get { return ToString(); } }

        public Algorithm()
        {
        }

        /// <summary>
        /// Reads a CustomAlgorithm element (of the legacy algorithm list, or of a package's metadata) for one cipher mode.
        /// Each value is an attribute or a child element: UUID, Name, Slot, KeyLength, BinFileName, DSVersion.
        /// </summary>
        public Algorithm(ref XElement element, AlgorithmDefinitions.CipherModes mode)
        {
            UUID = readValue(element, "UUID");
            Name = readValue(element, "Name");
            // A missing Slot or KeyLength reads as empty and makes int.Parse throw a
            // FormatException to the caller.
            Slot = int.Parse(readValue(element, "Slot"));
            KeyLength = int.Parse(readValue(element, "KeyLength"));
            BinFileName = readValue(element, "BinFileName");
            DSVersion = readValue(element, "DSVersion");
            CipherMode = mode;
        }

        private static string readValue(XElement element, string name)
        {
            // An attribute wins over a child element of the same name.
            return (string)element.Attribute(name) ?? (string)element.Element(name) ?? string.Empty;
        }

        /// <summary>
        /// The cipher as the tunnel names it: name-keylength-mode
        /// </summary>
        public override string ToString()
        {
            // E.g. Name "X", KeyLength 256 and GCM give "X-256-GCM".
            return Name + "-" + KeyLength + "-" + CipherMode;
        }

        public override bool Equals(object obj)
        {
            Algorithm other = obj as Algorithm;
            // Name, Slot and KeyLength aren't compared, so a HashSet keeps only the first of two
            // entries with the same UUID and mode.
            return other != null && UUID == other.UUID && CipherMode == other.CipherMode;
        }

        public override int GetHashCode()
        {
            return (UUID ?? string.Empty).GetHashCode() ^ CipherMode.GetHashCode();
        }
    }
}
