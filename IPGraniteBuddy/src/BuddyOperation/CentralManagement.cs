/*
 * Runs one background sync pass against a management server reached over HTTP at
 * ApplicationContext.Instance.ManagementIP, under the path prefix /rwms/v2. StartCentralManagement
 * starts a BackgroundWorker. Its DoWork checks the TCP port, gets a session token and resolves the
 * system the connection belongs to. It then gathers profile and algorithm changes for the
 * connection's certificate into a six-item tuple, sends a status report and records any newer
 * software download. The completion handler applies that tuple to CertificateCollection,
 * IPGSystemCollection and the certificate's algorithm store, clears certificate data and the
 * temporary path, and raises CentralManagementCompleteEvent. The static session_token and
 * RemoteUpdateWorker fields are shared by all these steps.
 */
using BuddyData;
using BuddyData.Algorithms;
using BuddyData.PKI;
using BuddyUI;
using BuddyUI.Properties;
using ICSharpCode.SharpZipLib.Tar;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;

namespace BuddyOperation
{
    internal static class CentralManagement
    {
        /// <summary>
        /// Payload of CentralManagementCompleteEvent. Both lists are created empty in the
        /// completion handler, so subscribers get non-null lists even when the run was cancelled.
        /// </summary>
        public class CentralManagementCompleteEventArgs
        {
            /// <summary>
            /// Holds the algorithm remove list the worker computed. It stays empty when the run was
            /// cancelled or the algorithm step failed.
            /// </summary>
            public List<Algorithm> algorithms_to_remove;
            /// <summary>
            /// Log JSON strings returned by removeProfileFromCert and addUpdateManagedProfile. Only
            /// non-empty strings are added.
            /// </summary>
            public List<string> logs_to_remove;
        }

        /// <summary>
        /// The current worker, replaced on every start. CanConnectToManagementChannel reads
        /// CancellationPending through this field rather than through the sender.
        /// </summary>
        private static BackgroundWorker RemoteUpdateWorker = null;
        /// <summary>
        /// Cleared at the start of each run and set by getSessionToken. The list requests and the
        /// status report send it as the escaped userID query value. An empty value after the token
        /// step cancels the run.
        /// </summary>
        private static string session_token = string.Empty;
        private static string api_prefix = "/rwms";
        private static string api_version = "/v2";

        /// <summary>
        /// Raised with a null sender at the end of RemoteUpdateWorkerCompleted, whether the run
        /// finished or was cancelled. BackgroundWorker runs that handler on the starting thread's
        /// synchronization context when it has one, such as a UI thread.
        /// </summary>
        public static event EventHandler<CentralManagementCompleteEventArgs> CentralManagementCompleteEvent;

        /// <summary>
        /// Starts a fresh pass. A running worker is only asked to cancel: it keeps going until its
        /// next CancellationPending check, and its completion handler still runs. The new worker
        /// takes over the static field at once.
        /// </summary>
        public static void StartCentralManagement(ConnectionToken token)
        {
            if (RemoteUpdateWorker != null)
            {
                RemoteUpdateWorker.CancelAsync();
            }
            // Cancellation support must be switched on, or CancelAsync in StartCentralManagement
            // and CancelAll would throw InvalidOperationException.
            RemoteUpdateWorker = new BackgroundWorker()
            {
                WorkerSupportsCancellation = true
            };
            RemoteUpdateWorker.DoWork += new DoWorkEventHandler(RemoteUpdateDoWork);
            RemoteUpdateWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RemoteUpdateWorkerCompleted);
            // The token becomes e.Argument in RemoteUpdateDoWork, and its Certificate, System and
            // Profile drive each step.
            RemoteUpdateWorker.RunWorkerAsync(token);
        }

        /// <summary>
        /// Only sets the cancel flag on the current worker. The steps check the flag between
        /// requests, so a request already in flight finishes first, and the completion handler then
        /// applies nothing.
        /// </summary>
        public static void CancelAll()
        {
            if (RemoteUpdateWorker != null)
            {
                RemoteUpdateWorker.CancelAsync();
            }
        }

        /// <summary>
        /// Each step needs the previous one. The port check gates the network, the token is the
        /// userID for the list and status requests, and the resolved system is needed when results
        /// are applied. A failed or cancelled step sets e.Cancel, so the completion handler applies
        /// nothing.
        /// </summary>
        static void RemoteUpdateDoWork(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;   // a later start replaces RemoteUpdateWorker: this run polls its own
            var connection_info = (ConnectionToken)e.Argument;
            // Clearing first means a token left from an earlier run cannot pass the empty check
            // below when this run's token request fails.
            session_token = string.Empty;
            // Exceptions the step methods do not catch themselves land in the outer catch and
            // cancel the run. Examples are the ApplicationException from
            // CanConnectToManagementChannel and a response missing its Token key.
            try
            {
                // try to connect to Management channel
                CanConnectToManagementChannel();
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // request session token
                getSessionToken(connection_info.Certificate);
                // getSessionToken logs and swallows request failures, so an empty token is the
                // only sign that step failed.
                if (worker.CancellationPending || string.IsNullOrEmpty(session_token))
                {
                    e.Cancel = true;
                    return;
                }

                // request system information
                IPGSystem connected_system;
                // connected_system stays null on a system mismatch or on a logged request failure,
                // and the run ends here.
                getIPGSystem(connection_info, out connected_system);
                if (worker.CancellationPending || connected_system == null)
                {
                    e.Cancel = true;
                    return;
                }

                // update run-time cache
                List<Profile> remove_profiles;
                List<Profile> update_profiles;
                // Both lists come back non-null even when the profile step logs an error. In that
                // case the remove list is empty and the update list holds only the profiles
                // fetched before the failure.
                RemoteUpdateProfiles(connection_info, out update_profiles, out remove_profiles);
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // update algorithms
                List<Tuple<Algorithm, string>> update_algorithms;
                List<Algorithm> remove_algorithms;
                RemoteUpdateAlgorithms(connection_info, out update_algorithms, out remove_algorithms);
                // The tuple order must match the cast and the Item1 to Item6 reads in
                // RemoteUpdateWorkerCompleted: update profiles, remove profiles, remove
                // algorithms, update algorithms, certificate, system. It is stored before the
                // status report so a failed report does not lose it. Cancellation after this point
                // still discards it, because the handler checks Cancelled first.
                e.Result = new Tuple<List<Profile>, List<Profile>, List<Algorithm>, List<Tuple<Algorithm, string>>, BuddyCertificate, IPGSystem>(
                    update_profiles, 
                    remove_profiles, 
                    remove_algorithms, 
                    update_algorithms, 
                    connection_info.Certificate, 
                    connected_system);
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // send push notification 
                try
                {
                    // The status report is best effort. Network and data errors are logged, and
                    // the run still counts as successful.
                    SendStatus(session_token, ApplicationContext.Instance.ManagementIP, connection_info.Certificate, connection_info.System);
                }
                catch (WebException web_ex)
                {
                    if (web_ex.Response != null)
                    {
                        Logging.AppLogWarning(Resources.logManageResponseFailed);
                    }
                    else
                    {
                        Logging.AppLogWarning(Resources.logManageConnectFailed);
                    }
                }
                catch (ApplicationException)
                {
                    Logging.AppLogWarning(Resources.logManageDataError);
                }
            }
            catch
            {
                e.Cancel = true;
                return;
            }

            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            // Runs only after a complete, uncancelled pass. Its result is stored through
            // BuddySettings rather than returned in e.Result.
            RemoteUpdateSoftware();
        }

        /// <summary>
        /// Throws ApplicationException when no management address is known or the port stays
        /// closed. The outer catch in RemoteUpdateDoWork turns that into a cancelled run.
        /// </summary>
        static void CanConnectToManagementChannel()
        {
            if (ApplicationContext.Instance.ManagementIP == null)
            {
                Logging.AppLogInformation(Resources.logManageIpNotReceived);
                throw new ApplicationException(Resources.logManageIpNotReceived);
            }

            string host = ApplicationContext.Instance.ManagementIP;
            int port = 80;
            // An address such as "host:8080" splits into host "host" and port 8080. With no colon,
            // or a colon at index 0, the whole string is the host and port 80 is used. A
            // non-numeric port makes Convert.ToInt32 throw.
            var combined_host_port_split_point = ApplicationContext.Instance.ManagementIP.IndexOf(':');
            if (combined_host_port_split_point > 0)
            {
                host = ApplicationContext.Instance.ManagementIP.Substring(0, combined_host_port_split_point);
                port = Convert.ToInt32(ApplicationContext.Instance.ManagementIP.Substring(combined_host_port_split_point + 1, ApplicationContext.Instance.ManagementIP.Length - combined_host_port_split_point - 1));
            }

            // attempt to connect up to five times
            int retry_cnt = 0;
            // Makes up to five IsTcpPortOpen attempts. A successful attempt breaks with retry_cnt
            // at most 4, so only five failures reach the throw below. Stopping early on
            // cancellation throws nothing, and the caller's cancellation check ends the run.
            do
            {
                if (UtilityFunctions.IsTcpPortOpen(host, port))
                {
                    break;
                }
                retry_cnt++;
            } while (retry_cnt < 5 && !RemoteUpdateWorker.CancellationPending);

            if (retry_cnt >= 5)
            {
                Logging.AppLogWarning(Resources.logManageConnectFailed);
                throw new ApplicationException(Resources.logManageConnectFailed);
            }
        }

        /// <summary>
        /// Stores the Token value of the /token response in the shared session_token. Network and
        /// data errors are only logged, leaving session_token empty. A response without a Token key
        /// makes the indexer return null and ToString throw NullReferenceException, which this
        /// method does not catch.
        /// </summary>
        static void getSessionToken(BuddyCertificate cert)
        {
            try
            {
                session_token = RequestSessionToken(ApplicationContext.Instance.ManagementIP, cert)["Token"].ToString();
            }
            catch (WebException web_ex)
            {
                if (web_ex.Response != null)
                {
                    Logging.AppLogWarning(Resources.logManageResponseFailed);
                }
                else
                {
                    Logging.AppLogWarning(Resources.logManageConnectFailed);
                }
            }
            catch (ApplicationException)
            {
                Logging.AppLogWarning("Session Token: " + Resources.logManageDataError);
            }
        }

        /// <summary>
        /// Decides which stored system the connection belongs to by comparing the token's System
        /// with the one the server reports.
        /// </summary>
        static void getIPGSystem(ConnectionToken token, out IPGSystem connected_system)
        {
            connected_system = null;
            try
            {
                IPGSystem system_from_ip = RequestSystem(ApplicationContext.Instance.ManagementIP).ToObject<IPGSystem>();
                // An empty System.ID marks the temporary system the certificate was first set up
                // under. The server's system is stored, the token's profile is dropped from the
                // certificate, the certificate is detached from the temporary system, and the
                // stored copy is returned. If that copy is not found, the throw is caught below, a
                // data error is logged and connected_system stays null.
                if (token.System.ID == string.Empty)
                {
                    bool did_add_update;
                    IPGSystemCollection.Instance.addUpdateSystem(system_from_ip, out did_add_update);
                    // remove profile from initialized certificate
                    IPGSystemCollection.Instance.tryRemoveProfile(token.Certificate.CertID, token.Profile.ProfileID);
                    // remove the certificate from the temporary system, it will belong to the well-defined system
                    IPGSystemCollection.Instance.removeCertificateFromSystem(token.System.ID, token.Certificate.CertID);
                    // return the matching system
                    connected_system = IPGSystemCollection.Instance.getSystem(system_from_ip.ID);
                    if (connected_system == null)
                    {
                        throw new ApplicationException();
                    }
                    if (did_add_update)
                    {
                        Logging.AppLogInformation(Resources.logSystemUpdated);
                    }
                }
                else if (token.System.Equals(system_from_ip))
                {
                    // When the systems match, the stored copy is refreshed and returned.
                    bool did_add_update;
                    IPGSystemCollection.Instance.addUpdateSystem(system_from_ip, out did_add_update);
                    if (did_add_update)
                    {
                        Logging.AppLogInformation(Resources.logSystemUpdated);
                    }
                    connected_system = IPGSystemCollection.Instance.getSystem(system_from_ip.ID);
                }
                // assert mismatch
                else if (!token.System.Equals(system_from_ip))
                {
                    // On a mismatch nothing is stored and connected_system stays null, so
                    // RemoteUpdateDoWork cancels the run.
                    Logging.AppLogWarning(Resources.logManageSystemDataMismatch);
                    // the system might have mismatched system information
                }
            }
            catch (WebException web_ex)
            {
                if (web_ex.Response != null)
                {
                    Logging.AppLogWarning(Resources.logManageResponseFailed);
                }
                else
                {
                    Logging.AppLogWarning(Resources.logManageConnectFailed);
                }
            }
            catch (ApplicationException)
            {
                Logging.AppLogWarning("System: " + Resources.logManageDataError);
            }
        }

        /// <summary>
        /// Fetches the server's profile list and downloads only the entries hasOutdatedProfile
        /// accepts for this certificate. Each download is marked RemoteProfile, and the certificate
        /// is then asked which local profiles to drop.
        /// </summary>
        static void RemoteUpdateProfiles(ConnectionToken token, out List<Profile> update_profiles, out List<Profile> remove_profiles)
        {
            update_profiles = new List<Profile>();
            remove_profiles = new List<Profile>();
            try
            {
                DateTime within_date;
                List<KeyValuePair<string, DateTime>> remote_profile_ids;
                remote_profile_ids = RequestProfileList(session_token, ApplicationContext.Instance.ManagementIP, out within_date);
                foreach (var id in remote_profile_ids)
                {
                    var jProfile = RequestProfile(id, token.Certificate, ApplicationContext.Instance.ManagementIP);
                    // Null entries are skipped. They come from ids hasOutdatedProfile rejects or
                    // from a response without a Profile key.
                    if (jProfile != null)
                    {
                        var profile = jProfile.ToObject<Profile>();
                        profile.RemoteProfile = true;
                        update_profiles.Add(profile);
                    }
                }
                // The remove list is built from the full id list, not only the fetched profiles.
                // It also uses the token's own profile, the list-wide LastUpdateUTC and the number
                // of profiles fetched.
                remove_profiles = token.Certificate.generateProfileRemoveList(remote_profile_ids, token.Profile, within_date, update_profiles.Count);
            }
            catch (WebException web_ex)
            {
                if (web_ex.Response != null)
                {
                    Logging.AppLogWarning(Resources.logManageResponseFailed);
                }
                else
                {
                    Logging.AppLogWarning(Resources.logManageConnectFailed);
                }
            }
            catch (ApplicationException)
            {
                Logging.AppLogWarning("Profiles: " + Resources.logManageDataError);
            }
        }

        /// <summary>
        /// Downloads, decrypts and unpacks each algorithm id the certificate does not already hold,
        /// and pairs every algorithm in the package with its extraction folder.
        /// </summary>
        static void RemoteUpdateAlgorithms(ConnectionToken token, out List<Tuple<Algorithm, string>> update_algorithms, out List<Algorithm> remove_algorithms)
        {
            update_algorithms = new List<Tuple<Algorithm, string>>();
            remove_algorithms = new List<Algorithm>();
            try
            {
                DateTime within_date;
                List<string> remote_algorithm_ids = RequestAlgorithmList(session_token, ApplicationContext.Instance.ManagementIP, out within_date);
                foreach (var id in remote_algorithm_ids)
                {
                    // collecting new algorithms
                    if (token.Certificate.getAlgorithm(id) == null)
                    {
                        // A network failure for one algorithm skips only that id. Any other
                        // failure in RequestAlgorithm surfaces as ApplicationException and leaves
                        // the loop for the outer catch, so the remaining ids are not fetched and
                        // remove_algorithms stays empty.
                        try
                        {
                            var file_path = RequestAlgorithm(id, ApplicationContext.Instance.ManagementIP);

                            // decrypt the algorithm
                            Stream outStream;
                            string AlgorithmConfigJSON;
                            // The decrypted tar stream and the configuration JSON come back
                            // through the out parameters.
                            AlgorithmCollection.DecryptAlgorithm(file_path, null, out outStream, out AlgorithmConfigJSON);

                            TarArchive tarArchive = null;
                            // The output directory is unique
                            var directory = Path.GetDirectoryName(file_path);
                            try
                            {
                                tarArchive = TarArchive.CreateInputTarArchive(outStream);
                                tarArchive.ExtractContents(directory);
                                //Close is called in the finally clause
                            }
                            catch (Exception exception)
                            {
                                Logging.EventLogError(MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().ToString(), exception.Message + "\n" + exception.StackTrace);
                                continue;   // its binaries are not there to install
                            }
                            finally
                            {
                                // Close runs even when extraction failed and the loop moves on to
                                // the next id.
                                if (tarArchive != null)
                                {
                                    tarArchive.Close();
                                }
                            }

                            // Create the list of algorithms, include algorithm file path to grab .gmu files later
                            List<Algorithm> extract_algorithms = AlgorithmCollection.ExtractAlgorithm(AlgorithmConfigJSON);
                            // One package can describe several algorithms. Each is paired with the
                            // same folder, which the completion handler later joins with
                            // BinFileName.
                            foreach (var algorithm in extract_algorithms)
                            {
                                update_algorithms.Add(new Tuple<Algorithm, string>(algorithm, directory));
                            }
                        }
                        catch (WebException)
                        {
                        }
                    }
                }
                // Built by the certificate from the full server id list, including ids that were
                // already present and not downloaded.
                remove_algorithms = token.Certificate.generateAlgorithmRemoveList(remote_algorithm_ids);
            }
            catch (WebException web_ex)
            {
                if (web_ex.Response != null)
                {
                    Logging.AppLogWarning(Resources.logManageResponseFailed);
                }
                else
                {
                    Logging.AppLogWarning(Resources.logManageConnectFailed);
                }
            }
            catch (ApplicationException)
            {
                Logging.AppLogWarning("Algorithms: " + Resources.logManageDataError);
            }
        }

        /// <summary>
        /// Looks for a newer package for this platform and saves its download locations and SHA-256
        /// value through BuddySettings. Failures are only logged.
        /// </summary>
        static void RemoteUpdateSoftware()
        {
            try
            {
                var jSoftware = RequestLatestSoftwareList(ApplicationContext.Instance.ManagementIP);
                if (jSoftware != null)
                {
                    List<Tuple<Uri, bool>> download_urls = new List<Tuple<Uri, bool>>();
                    // A missing Filename or sha256 key throws here, and the general catch below
                    // logs it, so nothing is saved.
                    var file_name = jSoftware["Filename"].ToString();
                    var sha_256 = jSoftware["sha256"].ToString();

                    // Each URLList entry yields the package URL and its VPN flag.
                    foreach (var jURLEntry in jSoftware["URLList"])
                    {
                        Uri remoteURL = null;
                        var url = jURLEntry["URL"].ToString();
                        // Removing one trailing slash before appending "/" plus the file name
                        // avoids a doubled slash. A base ending in "files/" and a file name
                        // "a.msi" give "files/a.msi".
                        if (url.EndsWith("/"))
                        {
                            url = url.Substring(0, url.Length - 1);
                        }
                        url = url + "/" + file_name;
                        try
                        {
                            remoteURL = new Uri(url);
                        }
                        catch (UriFormatException)
                        {
                            try
                            {
                                remoteURL = new Uri("http://" + url);
                                Logging.AppLogWarning(Resources.logManageUpdateUrlFix + url + " -> " + remoteURL.ToString());

                            }
                            catch (UriFormatException)
                            {
                                remoteURL = null;
                                Logging.AppLogError(Resources.logManageUpdateUrlError + url);
                            }

                        }

                        if (remoteURL != null)
                        download_urls.Add( new Tuple<Uri, bool>(remoteURL, jURLEntry["VPN"].Value<bool>()));
                    }

                    // Settings change only when at least one URL parsed, and the hash is saved
                    // with the list.
                    if (download_urls.Count > 0)
                    {
                        BuddySettings.Instance.SaveUpdateInfo(download_urls, sha_256);
                    }
                }
            }
            catch (WebException web_ex)
            {
                if (web_ex.Response != null)
                {
                    Logging.AppLogWarning(Resources.logManageResponseFailed);
                }
                else
                {
                    Logging.AppLogWarning(Resources.logManageConnectFailed);
                }
            }
            catch (Exception exception)
            {
                Logging.EventLogError(MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().ToString(), exception.Message + "\n" + exception.StackTrace);
            }
        }

        /// <summary>
        /// Runs when the worker ends. The Cancelled check matters because
        /// RunWorkerCompletedEventArgs.Result throws when the work was cancelled.
        /// </summary>
        static void RemoteUpdateWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            List<Algorithm> algorithms_to_remove = new List<Algorithm>();
            List<string> logs_to_remove = new List<string>();

            if (!e.Cancelled)
            {
                // add and remove information
                var results = (Tuple<List<Profile>, List<Profile>, List<Algorithm>, List<Tuple<Algorithm, string>>, BuddyCertificate, IPGSystem>)e.Result;
                // The item order follows the tuple built in RemoteUpdateDoWork.
                List<Profile> profiles_to_update = results.Item1;
                List<Profile> profiles_to_remove = results.Item2;
                algorithms_to_remove = results.Item3;
                List<Tuple<Algorithm, string>> algorithms_to_update = results.Item4;
                BuddyCertificate cert_to_update = results.Item5;
                IPGSystem system_to_update = results.Item6;

                // Update profiles
                bool dirty = false;
                // Removals run before additions. Writing each result as call || dirty keeps the
                // call running once dirty is true, which dirty || call would skip through
                // short-circuiting.
                foreach (var profile_to_remove in profiles_to_remove)
                {
                    string log_json;
                    dirty = CertificateCollection.Instance.removeProfileFromCert(cert_to_update, profile_to_remove, out log_json) || dirty;
                    if (!string.IsNullOrEmpty(log_json))
                    {
                        logs_to_remove.Add(log_json);
                    }
                }
                foreach (var profile_to_update in profiles_to_update)
                {
                    bool did_add, did_update;
                    string logs;
                    // did_add and did_update each count as a change, and any returned log string
                    // is passed on to the subscribers.
                    CertificateCollection.Instance.addUpdateManagedProfile(system_to_update, cert_to_update, profile_to_update, out did_add, out did_update, out logs);
                    dirty = did_add || did_update || dirty;
                    if (!string.IsNullOrEmpty(logs))
                    {
                        logs_to_remove.Add(logs);
                    }
                }
                // One balloon, one save and one log entry cover all the profile changes of the
                // pass.
                if (dirty)
                {
                    ApplicationContext.Instance.NewBalloon = new ApplicationContext.BalloonInfo()
                    {
                        title = Resources.balManageProfileTitle,
                        message = Resources.balManageProfileBody,
                        icon = BuddyStatusIcon.Icons.Info,
                    };
                    CertificateCollection.Instance.saveToJSON();
                    Logging.AppLogInformation(Resources.balManageProfileBody);
                }

                // Update algorithms
                dirty = false;
                // Algorithms go into the store of the certificate that ran the pass. Each
                // successful add also links the algorithm UUID to the connected system.
                AlgorithmCollection algorithm_store = cert_to_update.getAlgorithmStore();
                // DSVersion is compared with "3.0.0" as a string, so "3.2.1" passes and "2.9" is
                // skipped. A null algorithm is skipped too.
                foreach (var algorithm in algorithms_to_update)
                {
                    // Only support 3.0 algorithms at this time.
                    if (algorithm.Item1 != null && algorithm.Item1.DSVersion.CompareTo("3.0.0") >= 0)
                    {
                        // The binary path is the package's extraction folder joined with the
                        // algorithm's BinFileName. Only a true return marks the store dirty.
                        if (algorithm_store.addManagedAlgorithm(algorithm.Item1, Path.Combine(algorithm.Item2, algorithm.Item1.BinFileName), system_to_update.ID, cert_to_update.CertID))
                        {
                            IPGSystemCollection.Instance.addAlgorithmToSystem(system_to_update.ID, algorithm.Item1.UUID);
                            dirty = true;
                        }
                    }
                }
                if (dirty)
                {
                    CertificateCollection.Instance.saveToJSON();
                    Logging.AppLogInformation(Resources.logManageAlg);
                }
            }
            // Both cleanups run on success and on cancellation, whether or not anything was
            // applied.
            CertificateCollection.Instance.clearAllCertificateData();
            UtilityFunctions.CleanupTempPath();

            // On a cancelled run, subscribers get two empty lists.
            if (CentralManagementCompleteEvent != null)
            {
                // Post information back to the UI
                CentralManagementCompleteEvent(null, new CentralManagementCompleteEventArgs()
                {
                    algorithms_to_remove = algorithms_to_remove,
                    logs_to_remove = logs_to_remove,
                });
            }
        }

        /// <summary>
        /// Builds the status JSON body. It holds the certificate PEM when a certificate is given,
        /// the running assembly's version, the OS name, version and architecture, empty hardware
        /// fields, and this system's non-built-in algorithms that the certificate holds.
        /// </summary>
        static JObject GenerateStatus(BuddyCertificate cert, IPGSystem system)
        {
            JObject status = new JObject();

            if (cert != null)
            {
                status.Add("Certificate", cert.LocalCertPEM);
            }

            // Buddy platform which provides status
            JObject buddy = new JObject();
            buddy.Add("Platform", "Windows");
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            buddy.Add("Version", version.Substring(0, version.LastIndexOf('.')));

            status.Add("Buddy", buddy);

            JObject device = new JObject();
            JObject os = new JObject();
            os.Add("Name", UtilityFunctions.GetOSString());
            // The registry UBR value, when present, replaces the last part of
            // Environment.OSVersion, so 10.0.1000.0 with UBR 5 becomes 10.0.1000.5.
            var osVersion = Environment.OSVersion.Version.ToString().Split('.');
            var win10branch = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            var ubr = win10branch != null ? win10branch.GetValue("UBR") : null;
            // The key is disposed right after the read. A missing key or value leaves ubr null and
            // the version unchanged.
            win10branch?.Dispose();
            if (ubr != null)
            {
                osVersion[osVersion.Length - 1] = ubr.ToString();
            }
            var realVersion = string.Join(".", osVersion);
            os.Add("Version", realVersion);
            os.Add("Arch", Environment.Is64BitOperatingSystem ? "x64" : "x86");
            device.Add("OS", os);
            JObject hw = new JObject();
            hw.Add("Manufacturer", "");
            hw.Add("Model", "");
            device.Add("Hardware", hw);

            status.Add("Device", device);

            JArray algorithms = new JArray();
            // An algorithm is reported only when three checks all pass. It must be in the
            // collection's list for system.ID, it must be held by the certificate, and it must be
            // non-built-in with its UUID in the passed system's AlgorithmIDs.
            foreach (var algId in IPGSystemCollection.Instance.getAlgorithmsInSystem(system.ID))
            {
                if (cert.hasAlgorithm(algId))
                {
                    var alg = cert.getAlgorithm(algId);
                    // Only report on the system algorithm for this cert
                    if (!alg.BuiltIn && system.AlgorithmIDs.Contains(alg.UUID))
                    {
                        JObject alginfo = new JObject();
                        alginfo.Add("Name", alg.Name.ToString());
                        alginfo.Add("Slot", alg.Slot);
                        alginfo.Add("UUID", alg.UUID);
                        algorithms.Add(alginfo);
                    }
                }
            }
            status.Add("Algorithms", algorithms);

            return status;
        }

        /// <summary>
        /// Posts the status with the session token as the escaped userID query value. The response
        /// body is not read, only disposed.
        /// </summary>
        static void SendStatus(string user_id, string ip, BuddyCertificate cert, IPGSystem system)
        {
            user_id = Uri.EscapeDataString(user_id);
            var response = HttpClient.PostCommand(
                               new Uri(new Uri("http://" + ip), api_prefix + api_version + "/status?userID=" + user_id),
                               GenerateStatus(cert, system));
            response.Dispose();
        }

        /// <summary>
        /// GETs the profile list for the session and returns each entry's ID paired with its
        /// LastUpdateUTC. The list-wide LastUpdateUTC goes to last_update. A null Profiles value
        /// yields an empty list and leaves last_update at default(DateTime).
        /// </summary>
        static List<KeyValuePair<string, DateTime>> RequestProfileList(string user_id, string ip, out DateTime last_update)
        {
            List<KeyValuePair<string, DateTime>> profileIds = new List<KeyValuePair<string, DateTime>>();
            user_id = Uri.EscapeDataString(user_id);
            var requestUri = new Uri(new Uri("http://" + ip), api_prefix + api_version + "/profiles?userID=" + user_id);

            last_update = default(DateTime);
            using (var reader = new StreamReader(HttpClient.GetCommand(requestUri), Encoding.GetEncoding("utf-8")))
            {
                if (reader != null)
                {
                    // Parse runs outside the try, so a body that is not a JSON object throws a
                    // Json.NET exception the step methods do not catch. RemoteUpdateDoWork's outer
                    // catch then cancels the run.
                    var jObject = JObject.Parse(reader.ReadToEnd());
                    try
                    {
                        if (jObject["Profiles"].Type != JTokenType.Null)
                        {
                            // A date that fails to parse leaves DateTime.MinValue instead of
                            // throwing. AdjustToUniversal returns a parsed value in UTC.
                            DateTime.TryParse(jObject["LastUpdateUTC"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out last_update);
                            foreach (var jProfileItem in jObject["Profiles"])
                            {
                                DateTime item_last_update_utc = default(DateTime);
                                DateTime.TryParse(jProfileItem["LastUpdateUTC"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out item_last_update_utc);
                                profileIds.Add(new KeyValuePair<string, DateTime>(jProfileItem["ID"].ToString(), item_last_update_utc));
                            }
                        }
                    }
                    catch (NullReferenceException )
                    {
                        // A missing Profiles, LastUpdateUTC or ID key makes the indexer return
                        // null and the next call throw. That becomes ApplicationException, which
                        // RemoteUpdateProfiles logs.
                        Logging.AppLogWarning(Resources.logManageDataError);
                        throw new ApplicationException(Resources.logManageDataError);
                    }
                }
            }
            return profileIds;
        }

        /// <summary>
        /// Has the same shape as RequestProfileList but for algorithm ids. Any failure inside the
        /// try, not only a missing key, becomes ApplicationException, and per-item dates are not
        /// read.
        /// </summary>
        static List<string> RequestAlgorithmList(string user_id, string ip, out DateTime last_update)
        {
            List<string> alg_ids = new List<string>();
            user_id = Uri.EscapeDataString(user_id);
            var requestUri = new Uri(new Uri("http://" + ip), api_prefix + api_version + "/algorithms?userID=" + user_id);

            last_update = default(DateTime);
            using (var reader = new StreamReader(HttpClient.GetCommand(requestUri), Encoding.GetEncoding("utf-8")))
            {
                if (reader != null)
                {
                    var jObject = JObject.Parse(reader.ReadToEnd());
                    try
                    {
                        if (jObject["Algorithms"].Type != JTokenType.Null)
                        {
                            DateTime.TryParse(jObject["LastUpdateUTC"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out last_update);
                            foreach (var jAlgIdStrEntry in jObject["Algorithms"])
                            {
                                alg_ids.Add(jAlgIdStrEntry.ToString());
                            }
                        }
                    }
                    catch
                    {
                        Logging.AppLogWarning(Resources.logManageDataError);
                        throw new ApplicationException(Resources.logManageDataError);        
                    }
                }
            }
            return alg_ids;
        }

        /// <summary>
        /// Returns the Profile object from /profile/{id} only when hasOutdatedProfile is true for
        /// this id and date pair, otherwise null. The bare catch turns every failure into
        /// ApplicationException, a WebException included. A network error here is therefore logged
        /// as a data error and ends the profile step.
        /// </summary>
        static JToken RequestProfile(KeyValuePair<string, DateTime> profile_id_pair, BuddyCertificate cert, string ip)
        {
            if (cert.hasOutdatedProfile(profile_id_pair))
            {
                var requestUri = new Uri(new Uri("http://" + ip), api_prefix + api_version + "/profile/" + HttpUtility.UrlEncode(profile_id_pair.Key));
                try
                {
                    using (var reader = new StreamReader(HttpClient.GetCommand(requestUri), Encoding.GetEncoding("utf-8")))
                    {
                        if (reader != null)
                        {
                            var jObject = JObject.Parse(reader.ReadToEnd());
                            {
                                return jObject["Profile"];
                            }
                        }
                    }
                } 
                catch
                {
                    Logging.AppLogWarning(Resources.logManageDataError);
                    throw new ApplicationException(Resources.logManageDataError);
                }
            }

            return null;
        }

        /// <summary>
        /// Downloads the package for one algorithm id to remotealgorithm.bcp, in a folder named
        /// after the id under the temporary path, and returns that file path.
        /// </summary>
        static string RequestAlgorithm(string algorithm_id, string ip)
        {
            Stream responseStream = null;
            var requestUri = new Uri(new Uri("http://" + ip), api_prefix + api_version + "/algorithm/" + HttpUtility.UrlEncode(algorithm_id));

            var temp_path = Path.GetFullPath(UtilityFunctions.GetTempPath());
            var file_path = Path.GetFullPath(Path.Combine(temp_path, algorithm_id));
            // Both paths are made absolute first. An id such as "..\x" resolves outside the
            // temporary folder, fails the prefix test and is refused before any folder is created.
            if (!file_path.StartsWith(temp_path + Path.DirectorySeparatorChar))
            {
                // the id names no folder inside the temporary folder
                Logging.AppLogWarning(Resources.logManageDataError);
                throw new ApplicationException(Resources.logManageDataError);
            }
            if (!Directory.Exists(file_path))
            {
                Directory.CreateDirectory(file_path);
            }
            file_path = Path.Combine(file_path, "remotealgorithm.bcp");

            try
            {
                responseStream = HttpClient.GetCommand(requestUri);
                using (var fileStream = File.Create(file_path))
                {
                    responseStream.CopyTo(fileStream);
                }
            }
            catch (WebException)
            {
                // Rethrown unchanged so RemoteUpdateAlgorithms skips just this id. Any other
                // failure while writing becomes ApplicationException.
                throw;
            }
            catch (Exception)
            {
                Logging.AppLogWarning(Resources.logManageDataError);
                throw new ApplicationException(Resources.logManageDataError);
            }
            finally
            {
                if (responseStream != null)
                {
                    responseStream.Dispose();
                }
            }
            return file_path;
        }

        /// <summary>
        /// Asks /software for Windows packages at the running version, with its last component
        /// dropped. Returns the entry whose ProductID matches the fixed identifier below and whose
        /// Buddy.Version is greater than the running assembly version. With several such entries
        /// the last one in the array is kept. Errors while reading or parsing the body are
        /// swallowed, returning what was chosen so far or null.
        /// </summary>
        static JToken RequestLatestSoftwareList(string ip)
        {
            JToken softwareToDownload = null;

            // Buddy version
            var buddyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var buddyVersionStr = buddyVersion.ToString();

            var requestUri = new Uri(new Uri("http://" + ip), api_prefix + api_version + "/software?platform=Windows&version=" + buddyVersionStr.Substring(0, buddyVersionStr.LastIndexOf('.')));
            using (var reader = new StreamReader(HttpClient.GetCommand(requestUri), Encoding.GetEncoding("utf-8")))
            {
                try
                {
                    if (reader != null)
                    {
                        var jObject = JObject.Parse(reader.ReadToEnd());
                        if (jObject["Software"].HasValues)
                        {
                            foreach (JObject item in jObject["Software"])
                            {
                                if (item["ProductID"].Value<string>().Equals("76297F2E-7731-3605-9959-98B8BC205903", StringComparison.OrdinalIgnoreCase))
                                {
                                    var version = new Version(item["Buddy"]["Version"].ToString());
                                    // consider update
                                    if (version.CompareTo(buddyVersion) > 0)
                                    {
                                        softwareToDownload = item;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            return softwareToDownload;
        }

        /// <summary>
        /// POSTs the certificate PEM to /token and returns the parsed response. Reading or parse
        /// errors become ApplicationException. The request call sits outside the try, so its own
        /// exceptions pass through unchanged.
        /// </summary>
        static JToken RequestSessionToken(string ip, BuddyCertificate cert)
        {
            JToken tokenData = null;
            var requestUri =  new Uri(new Uri("http://" + ip), api_prefix + api_version + "/token");
            using (var reader = new StreamReader(HttpClient.PostCommand(requestUri, cert.LocalCertPEM), Encoding.GetEncoding("utf-8")))
            {
                try
                {
                    if (reader != null)
                    {
                        var jSession = JObject.Parse(reader.ReadToEnd());
                        if (jSession != null)
                        {
                            tokenData = jSession;
                        }
                    }
                }
                catch
                {
                    Logging.AppLogWarning(Resources.logManageDataError);
                    throw new ApplicationException(Resources.logManageDataError);
                }
            }
            return tokenData;
        }

        /// <summary>
        /// GETs /system and returns the parsed object, which getIPGSystem maps onto IPGSystem.
        /// Every failure, network ones included, becomes ApplicationException, so getIPGSystem logs
        /// it as a system data error.
        /// </summary>
        static JToken RequestSystem(string ip)
        {
            var requestUri = new Uri(new Uri("http://" + ip), api_prefix + api_version + "/system");
            try
            {
                using (var reader = new StreamReader(HttpClient.GetCommand(requestUri), Encoding.GetEncoding("utf-8")))
                {
                    if (reader != null)
                    {
                        var jSystem = JObject.Parse(reader.ReadToEnd());
                        {
                            return jSystem;
                        }
                    }
                }
            }
            catch
            {
                Logging.AppLogWarning(Resources.logManageDataError);
                throw new ApplicationException(Resources.logManageDataError);
            }
            return null;
        }
    }
}
