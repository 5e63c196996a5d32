/*
 * Keeps the set of custom cipher algorithms and the binary files they need on disk, sorted into
 * folders by certificate ID and then by system. Building the collection with a certificate ID
 * reads the algorithm XML list, which gives two entries per element (one CBC, one GCM). It then
 * copies each algorithm's binary from the base algorithms folder into a per-certificate,
 * per-system folder. The JSON constructor takes a ready-made set instead. checkFiles and
 * migrateAlgorithmPath set AlgorithmPath, which add and remove build their file paths from, so one
 * of them must run first. Static helpers unpack an algorithm package through native calls and turn
 * its metadata into Algorithm objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;

using BuddyOperation;
using static BuddyOperation.PackageHandling;

using ICSharpCode.SharpZipLib.Tar;

using Newtonsoft.Json;

namespace BuddyData.Algorithms
{
    /// <summary>
    /// Class to hold ciphering algorithm descriptions for IP-Granite Buddy.
    /// </summary>
    public class AlgorithmCollection
    {
        /// <summary>
        /// Private but still serialized by Newtonsoft.Json because of JsonProperty; the JSON
        /// constructor's parameter name matches it so the set is handed back on load.
        /// </summary>
        [JsonProperty]
        private readonly HashSet<Algorithm> Algorithms;

        /// <summary>
        /// Base-path/cert_id folder for this collection; stays empty until checkFiles or
        /// migrateAlgorithmPath runs, so after JSON construction add and remove would combine paths
        /// from an empty root.
        /// </summary>
        private string AlgorithmPath = string.Empty;


        [JsonConstructor]
        public AlgorithmCollection(HashSet<Algorithm> Algorithms)
        {
            // AlgorithmPath is not restored here; callers reach it through addManagedAlgorithm,
            // which calls checkFiles first.
            this.Algorithms = Algorithms;
        }

        /// <summary>
        /// Order matters: migrateAlgorithmPath needs the set filled by loadFromXML to know which
        /// binaries to keep and copy.
        /// </summary>
        public AlgorithmCollection(string cert_id)
        {
            this.Algorithms = new HashSet<Algorithm>();

            try
            {
                loadFromXML();

                migrateAlgorithmPath(cert_id);
            }
            catch (Exception e)
            {
                // Any failure in loading or migrating resets to an empty collection and clears the
                // algorithms folder, so no half-built state is kept.
                this.Algorithms.Clear();
                foreach (string entry in Directory.EnumerateFileSystemEntries(UtilityFunctions.GetAlgorithmsPath()))
                {
                    // Each entry is deleted on its own and failures are ignored, so one locked or
                    // undeletable entry does not stop the rest of the cleanup.
                    try
                    {
                        File.Delete(entry);
                    }
                    catch { }
                }
                Logging.AppLogError("Algorithm settings error.");
                Logging.EventLogError(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString(),
                                      "Algorithm settings error.\n\n" + System.Reflection.MethodBase.GetCurrentMethod().ToString(),
                                      e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Creates an empty CustomAlgorithms list when no file exists, so the returned path can
        /// always be loaded.
        /// </summary>
        private string getAlgorithmXMLSafePath()
        {
            string config_path = UtilityFunctions.GetAlgorithmXMLPath();

            if (!File.Exists(config_path))
            {
                // Need a default value for the environment
                XDocument default_doc = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XComment("IP-Granite Buddy algorithm list - do not modify!"),
                    new XElement("CustomAlgorithms"));

                // Create the list.
                default_doc.Save(config_path);
            }

            return config_path;

        }

        /// <summary>
        /// Syncs the per-system folders under base/cert_id with the current set: it creates missing
        /// folders and deletes any file whose name is no algorithm's BinFileName. It then deletes
        /// the XML list, so a later constructor's loadFromXML finds nothing to add.
        /// </summary>
        public void checkFiles(string cert_id)
        {
            try
            {
                // File names from every algorithm form one shared keep-list, so a file kept for
                // any algorithm survives in every system folder.
                List<string> current_files = new List<string>();

                foreach (Algorithm alg in Algorithms)
                {
                    current_files.Add(alg.BinFileName);
                }

                string base_algorithm_path = UtilityFunctions.GetAlgorithmsPath();

                AlgorithmPath = Path.Combine(base_algorithm_path, cert_id);

                if (!Directory.Exists(AlgorithmPath))
                {
                    Directory.CreateDirectory(AlgorithmPath);
                }

                foreach (Algorithm alg in this.Algorithms)
                {
                    // Only systems linked to the algorithm's UUID in IPGSystemCollection are
                    // visited; folders of other systems are not pruned.
                    foreach (string system in IPGSystemCollection.Instance.getSystemsForAlgorithm(alg.UUID))
                    {
                        string alg_bin_path_for_system = Path.Combine(AlgorithmPath, system);

                        if (!Directory.Exists(alg_bin_path_for_system))
                        {
                            Directory.CreateDirectory(alg_bin_path_for_system);
                        }

                        foreach (string path in Directory.EnumerateFiles(alg_bin_path_for_system))
                        {
                            if (!current_files.Contains(Path.GetFileName(path)))
                            {
                                try
                                {
                                    File.Delete(path);
                                }
                                catch { }
                            }
                        }
                    }
                }

                try
                {
                    // Delete the XML
                    File.Delete(UtilityFunctions.GetAlgorithmXMLPath());
                }
                catch { }

            }
            catch (Exception e)
            {
                // Same reset as the constructor: empty set, algorithms folder cleared, error
                // logged.
                this.Algorithms.Clear();
                foreach (string entry in Directory.EnumerateFileSystemEntries(UtilityFunctions.GetAlgorithmsPath()))
                {
                    try
                    {
                        File.Delete(entry);
                    }
                    catch { }
                }
                Logging.AppLogError("Algorithm settings error.");
                Logging.EventLogError(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString(),
                                      "Algorithm settings error.\n\n" + System.Reflection.MethodBase.GetCurrentMethod().ToString(),
                                      e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Runs only from the constructor after loadFromXML. It first prunes stray files from the
        /// base folder, then copies each algorithm's binary into base/cert_id/system when that copy
        /// is missing.
        /// </summary>
        private void migrateAlgorithmPath(string cert_id)
        {
            List<string> current_files = new List<string>();

            foreach (Algorithm alg in Algorithms)
            {
                current_files.Add(alg.BinFileName);
            }

            // This is a complicated little function.
            string base_algorithm_path = UtilityFunctions.GetAlgorithmsPath();

            // Before we do anything else, tidy up the base path.
            // This is so necessary in case the .NDE file gets replaced but
            // the containing .BCP with the .NDE remains.
            foreach (string path in Directory.EnumerateFiles(base_algorithm_path))
            {
                // Compares bare file names, because BinFileName holds only the name and
                // EnumerateFiles returns full paths.
                if (!current_files.Contains(Path.GetFileName(path)))
                {
                    try
                    {
                        File.Delete(path);
                        current_files.Remove(path);
                    }
                    catch { }
                }
            }

            AlgorithmPath = Path.Combine(base_algorithm_path, cert_id);

            if (!Directory.Exists(AlgorithmPath))
            {
                Directory.CreateDirectory(AlgorithmPath);
            }

            foreach (Algorithm alg in this.Algorithms)
            {
                foreach (string system in IPGSystemCollection.Instance.getSystemsForAlgorithm(alg.UUID))
                {
                    string alg_bin_path_for_system = Path.Combine(AlgorithmPath, system);

                    if (!Directory.Exists(alg_bin_path_for_system))
                    {
                        Directory.CreateDirectory(alg_bin_path_for_system);
                    }

                    string alg_for_system_path = Path.Combine(alg_bin_path_for_system, alg.BinFileName);

                    // An existing copy is never overwritten. If the base binary is missing,
                    // File.Copy throws and the constructor's catch clears the whole collection.
                    if (!File.Exists(alg_for_system_path))
                    {
                        // Copy the .NDE file
                        File.Copy(Path.Combine(base_algorithm_path, alg.BinFileName), alg_for_system_path);
                    }
                }
            }

        }

        /// <summary>
        /// Read algorithms from the XML file.
        /// </summary>
        private void loadFromXML()
        {
            string algorithm_file = UtilityFunctions.GetAlgorithmXMLPath();

            if (File.Exists(algorithm_file))
            {
                XDocument algorithmDoc = XDocument.Load(algorithm_file);

                // If the root is not CustomAlgorithms this is null and the loop throws, which the
                // constructor treats as a settings error.
                var custom_algorithms = algorithmDoc.Element("CustomAlgorithms");

                foreach (XElement alg_element in custom_algorithms.Elements())
                {
                    var xel = alg_element;

                    // Creating individual push, pull algorithm for each custom algorithm
                    Algorithm cbc_alg =
                        new Algorithm(ref xel, AlgorithmDefinitions.CipherModes.CBC);

                    // Each XML element gives two Algorithm objects that share one element,
                    // differing only in cipher mode.
                    this.Algorithms.Add(cbc_alg);

                    Algorithm gcm_alg =
                        new Algorithm(ref xel, AlgorithmDefinitions.CipherModes.GCM);

                    this.Algorithms.Add(gcm_alg);
                }
            }
        }

        /// <summary>
        /// Get an enumerator for the algorithm collection.
        /// </summary>
        /// <returns></returns>
        public HashSet<Algorithm>.Enumerator GetEnumerator()
        {
            // Returning the struct enumerator lets foreach run directly over the collection; the
            // order follows the HashSet and is not fixed.
            return this.Algorithms.GetEnumerator();
        }

        /// <summary>
        /// Get an ordered list for display
        /// </summary>
        /// <returns></returns>
        public List<Algorithm> getOrderedList()
        {
            // Sorted ascending by Slot; OrderBy is stable, so equal slots keep the set's
            // enumeration order.
            return Algorithms.OrderBy(i => i.Slot).ToList();
        }

        /// <summary>
        /// Number of algorithms in the list.
        /// </summary>
        /// <returns></returns>
        public int Count()
        {
            return this.Algorithms.Count;
        }

        public string getAlgorithmCollectionPath()
        {
            return this.AlgorithmPath;
        }

        /// <summary>
        /// Copies the binary into AlgorithmPath/system_id only when no file of that name is there
        /// yet, and only then updates BinFileName. An existing file leaves BinFileName as it was.
        /// The algorithm is added to the set either way.
        /// </summary>
        private void add(Algorithm alg, string path, string system_id)
        {
            if (!string.IsNullOrEmpty(path))
            {
                string bin_path = Path.Combine(this.AlgorithmPath, system_id, Path.GetFileName(path));

                if (!File.Exists(bin_path))
                {
                    File.Copy(path, bin_path, true);
                    alg.BinFileName = Path.GetFileName(bin_path);
                }
            }

            Algorithms.Add(alg);
        }

        /// <summary>
        /// Add an algorithm to the collection.
        /// </summary>
        /// <param name="recv_algorithm"></param>
        /// <param name="path"></param>
        /// <param name="system_id"></param>
        /// <param name="certificate_id"></param>
        public bool addManagedAlgorithm(Algorithm recv_algorithm, string path, string system_id, string certificate_id)
        {
            bool worked = false;

            try
            {
                if (!Algorithms.Contains(recv_algorithm))
                {
                    checkFiles(certificate_id);

                    string full_system_path = Path.Combine(AlgorithmPath, system_id);

                    if (!Directory.Exists(full_system_path))
                    {
                        Directory.CreateDirectory(full_system_path);
                    }

                    add(recv_algorithm, path, system_id);

                    worked = true;
                }
            }
            catch { }

            return worked;
        }

        /// <summary>
        /// Remove an algorithm.
        /// </summary>
        /// <param name="alg"></param>
        /// <returns></returns>
        public bool remove(Algorithm alg)
        {
            // Built-in algorithms and ones not in the set are refused with false, and no files are
            // touched.
            if (alg != null && Algorithms.Contains(alg) && !alg.BuiltIn)
            {
                Algorithms.Remove(alg);

                // Binary copies are deleted from each system folder linked to the UUID; a delete
                // failure is ignored and the method still returns true.
                foreach (string system in IPGSystemCollection.Instance.getSystemsForAlgorithm(alg.UUID))
                {
                    string bin_path = Path.Combine(AlgorithmPath, system, alg.BinFileName);

                    try
                    {
                        if (File.Exists(bin_path))
                        {
                            File.Delete(bin_path);
                        }
                    }
                    catch { }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Go through the remove list to test if there are any custom algorithms that need
        /// to be removed.
        /// </summary>
        /// <param name="algorithm_ids"></param>
        public List<Algorithm> generateAlgorithmRemoveList(List<string> algorithm_ids)
        {
            List<Algorithm> remove_algs = new List<Algorithm>();

            foreach (Algorithm alg in Algorithms)
            {
                bool keeping = false;

                foreach(string uuid in algorithm_ids)
                {
                    if(alg.UUID.Equals(uuid))
                    {
                        keeping = true;
                        break;
                    }
                }

                if(!keeping && !alg.BuiltIn)
                {
                    remove_algs.Add(alg);
                }
            }

            return remove_algs;
        }

        /// <summary>
        /// Get an algorithm by ID.
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public Algorithm getAlgorithm(String uuid)
        {
            Algorithm algorithm = null;

            foreach (Algorithm test in Algorithms)
            {
                if (test.UUID.Equals(uuid))
                {
                    algorithm = test;
                    break;
                }
            }

            return algorithm;
        }

        /// <summary>
        /// Quick check to see if we've got an algorithm.
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public bool hasAlgorithm(String uuid)
        {
            foreach (Algorithm alg in Algorithms)
            {
                if (alg.UUID.Equals(uuid))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Given the algorithm log used in IP-Granite Buddy, find the algorithm name.
        /// </summary>
        /// <param name="log_string"></param>
        /// <returns></returns>
        public string getCustomAlgorithmNameFromLogString(string log_string)
        {
            string algorithm_string = string.Empty;

            string algorithm_name = null;
            string algorithm_mode = null;
            int index = 0;

            // ALGORITHM-HASH-ALGORITHM-WITH-ALGORITHM-CIPHER(Mode)-KeyLength

            if (string.IsNullOrEmpty(log_string))
            {
                return null;
            }

            string[] parts = log_string.Split('-');

            foreach (string part in parts)
            {
                // The length check keeps parts[index + 3] inside the array.
                if (part.Equals("WITH") && parts.Length > (index + 3))
                {
                    algorithm_name = parts[index + 1];
                    algorithm_mode = parts[index + 3];
                    break;
                }

                index++;
            }

            if (!string.IsNullOrEmpty(algorithm_name) && !string.IsNullOrEmpty(algorithm_mode))
            {
                try
                {
                    foreach (Algorithm algorithm in Algorithms)
                    {

                        if (algorithm.Name == algorithm_name)
                        {
                            if (algorithm.CipherMode.ToString() == algorithm_mode)
                            {
                                algorithm_string = algorithm.ToString();
                                break;
                            }
                        }
                    }
                }
                catch { }
            }

            return algorithm_string;
        }

        /// <summary>
        /// Built-in algorithms count as present without a disk check. Otherwise the filename is
        /// used as a search pattern across the algorithms folder and all subfolders, and any match
        /// gives true. Errors are logged and give false.
        /// </summary>
        public static bool GetBinaryStatus(bool built_in, string filename)
        {
            bool status = false;

            if (built_in)
            {
                return true;
            }

            try
            {
                if (Directory.EnumerateFiles(UtilityFunctions.GetAlgorithmsPath(),
                                             filename, SearchOption.AllDirectories).Count() > 0)
                {
                    status = true;
                }
            }
            catch (Exception ex)
            {
                Logging.EventLogError(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString(),
                                      System.Reflection.MethodBase.GetCurrentMethod().ToString(),
                                      ex.Message + "\n" + ex.StackTrace);
            }

            return status;
        }

        /// <summary>
        /// Opens a native package; when the file is a package of the expected product and one of
        /// the two custom-algorithm app types, it returns the metadata string and a stream on the
        /// extracted file. The caller owns and must dispose that stream. Other products or app
        /// types return quietly with tar_stream null and meta_data empty.
        /// </summary>
        public static void DecryptAlgorithm(string bcp_path,
                                            string password,
                                            out Stream tar_stream,
                                            out string meta_data)
        {
            var work_area = UtilityFunctions.GetTempPath();
            tar_stream = null;
            meta_data = string.Empty;

            try
            {
                if (NativeMethods.isFileAnNDPFile(bcp_path) == 1)
                {
                    var handle = NativeMethods.loadNDPFromFile(bcp_path);

                    if (NativeMethods.getNDPProductID(handle) == NativeMethods.NDP_PRODID_IPGRANITE)
                    {
                        var app_id = NativeMethods.getNDPAppID(handle);
                        if (app_id == NativeMethods.ndpType_CustomAlg
                         || app_id == NativeMethods.ndpType_WinBuddyCustomAlg)
                        {
                            NativeMethods.setNDPWorkPath(handle, work_area);

                            // A null password skips setNDPPassword, leaving the handle without
                            // one.
                            if (password != null)
                            {
                                NativeMethods.setNDPPassword(handle, password);
                            }

                            IntPtr metadata = IntPtr.Zero;
                            NativeMethods.getNDPMetaData(handle, ref metadata);
                            meta_data = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(metadata);

                            IntPtr extracted_file = IntPtr.Zero;
                            NativeMethods.getNDPData(handle, ref extracted_file, IntPtr.Zero);
                            string extracted_file_path = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(extracted_file);
                            if (System.IO.File.Exists(extracted_file_path) && tar_stream == null)
                                tar_stream = new FileStream(extracted_file_path, FileMode.Open);

                            // No extracted file on disk is reported as a password problem.
                            if (tar_stream == null)
                            {
                                throw new AlgorithmPasswordException();
                            }
                        }
                    }

                    return;
                }
                else
                {
                    // A file that is not a package but has an extension containing "bcp" in any
                    // case raises LegacyAlgorithmException; any other file raises
                    // UnknownAlgorithmException.
                    if (Path.GetExtension(bcp_path).ToLowerInvariant().Contains("bcp"))
                        throw new LegacyAlgorithmException();
                    throw new UnknownAlgorithmException();
                }
            }
            catch (AlgorithmPasswordException)
            {
                throw;
            }
            catch (UnknownAlgorithmException)
            {
                throw;
            }
            catch (LegacyAlgorithmException)
            {
                throw;
            }

            catch (Exception ex)
            {
                Logging.EventLogError(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString(),
                                      System.Reflection.MethodBase.GetCurrentMethod().ToString(),
                                      ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Expects XML with a CustomAlgorithm root and returns a CBC and a GCM Algorithm from it.
        /// Null or empty metadata gives an empty list; a parse error is logged and also gives an
        /// empty list.
        /// </summary>
        public static List<Algorithm> ExtractAlgorithm(string alg_meta_data)
        {
            List<Algorithm> custom_algs = new List<Algorithm>();
            try
            {
                if (!string.IsNullOrEmpty(alg_meta_data))
                {
                    // They are adding algorithm XML nested, so they'll be CustomAlgorithm
                    XDocument alg_doc = XDocument.Load(new StringReader(alg_meta_data));

                    if (alg_doc != null)
                    {
                        XElement alg_element = alg_doc.Element("CustomAlgorithm");

                        custom_algs.Add(new Algorithm(ref alg_element, AlgorithmDefinitions.CipherModes.CBC));
                        custom_algs.Add(new Algorithm(ref alg_element, AlgorithmDefinitions.CipherModes.GCM));
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.EventLogError(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString(),
                                      System.Reflection.MethodBase.GetCurrentMethod().ToString(),
                                      ex.Message + "\n" + ex.StackTrace);
            }

            return custom_algs;
        }

        /// <summary>
        /// Thrown by DecryptAlgorithm when the package opens but yields no extracted file.
        /// </summary>
        [Serializable]
        public class AlgorithmPasswordException : Exception
        {
            public AlgorithmPasswordException()
            { }

            public AlgorithmPasswordException(string message) : base(message)
            { }

            public AlgorithmPasswordException(string message, Exception innerException) : base(message, innerException)
            { }

            protected AlgorithmPasswordException(SerializationInfo serializationInfo, StreamingContext streamingContext)
                : base(serializationInfo, streamingContext)
            { }
        }

        /// <summary>
        /// Thrown by DecryptAlgorithm when the file is not a package and has no bcp extension.
        /// </summary>
        [Serializable]
        public class UnknownAlgorithmException : Exception
        {
            public UnknownAlgorithmException()
            { }

            public UnknownAlgorithmException(string message) : base(message)
            { }

            public UnknownAlgorithmException(string message, Exception innerException) : base(message, innerException)
            { }

            protected UnknownAlgorithmException(SerializationInfo serializationInfo, StreamingContext streamingContext)
                : base(serializationInfo, streamingContext)
            { }
        }

        /// <summary>
        /// Thrown by DecryptAlgorithm when a file with a bcp extension is not recognised as a
        /// package.
        /// </summary>
        [Serializable]
        public class LegacyAlgorithmException : Exception
        {
            public LegacyAlgorithmException()
            { }

            public LegacyAlgorithmException(string message) : base(message)
            { }

            public LegacyAlgorithmException(string message, Exception innerException) : base(message, innerException)
            { }

            protected LegacyAlgorithmException(SerializationInfo serializationInfo, StreamingContext streamingContext)
                : base(serializationInfo, streamingContext)
            { }
        }
    }

}
