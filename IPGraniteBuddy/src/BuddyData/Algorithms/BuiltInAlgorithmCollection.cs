/*
 * Holds the four AES data-channel ciphers every tunnel offers, as one shared instance built when
 * the type initializes. It also maps the control channel's cipher, as found in a tunnel log line,
 * to one of their names. Enumeration returns the enumerator of the list the constructor built.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BuddyData.Algorithms
{
    /// <summary>
    /// The data-channel ciphers that every tunnel offers.
    /// </summary>
    public sealed class BuiltInAlgorithmCollection : IEnumerable<Algorithm>
    {
        private readonly List<Algorithm> Algorithms;

        static readonly BuiltInAlgorithmCollection instance = new BuiltInAlgorithmCollection();

        public static BuiltInAlgorithmCollection Instance
        {
            get { return instance; }
        }

        private BuiltInAlgorithmCollection()
        {
            Algorithms = new List<Algorithm>();
            // The loop order sets the slots: 0 AES-256-GCM, 1 AES-128-GCM, 2 AES-256-CBC, 3
            // AES-128-CBC.
            foreach (AlgorithmDefinitions.CipherModes mode in new[] { AlgorithmDefinitions.CipherModes.GCM, AlgorithmDefinitions.CipherModes.CBC })
            {
                foreach (int key_length in new[] { 256, 128 })
                {
                    Algorithm alg = new Algorithm() { Name = "AES", KeyLength = key_length, CipherMode = mode, BuiltIn = true };
                    // The UUID is the name-keylength-mode string, so Equals tells the built-ins
                    // apart by that text and mode.
                    alg.UUID = alg.ToString();
                    alg.Slot = Algorithms.Count;
                    Algorithms.Add(alg);
                }
            }
        }

        public IEnumerator<Algorithm> GetEnumerator()
        {
            return Algorithms.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Given the control channel's cipher as the tunnel logs it (...-WITH-NAME-KEYLENGTH-MODE-...), find the built-in algorithm's name.
        /// </summary>
        /// <param name="log_string"></param>
        /// <returns>null when no built-in algorithm matches</returns>
        public string getAlgorithmNameFromLogString(string log_string)
        {
            if (string.IsNullOrEmpty(log_string))
            {
                return null;
            }

            string[] parts = log_string.Split('-');
            int index = System.Array.IndexOf(parts, "WITH");
            // All three parts after WITH must exist. For "X-WITH-AES-256", WITH is at index 1 and
            // there are 4 parts, so it returns null.
            if (index < 0 || parts.Length <= index + 3)
            {
                return null;
            }

            // With "TLS-ECDHE-RSA-WITH-AES-256-GCM-SHA384", WITH is at index 3, so AES, 256 and
            // GCM match and "AES-256-GCM" is returned. The comparison is ordinal and
            // case-sensitive.
            return Algorithms.FirstOrDefault(alg => alg.Name == parts[index + 1] &&
                                                    alg.KeyLength.ToString() == parts[index + 2] &&
                                                    alg.CipherMode.ToString() == parts[index + 3])?.ToString();
        }
    }
}
