/*
 * Holds the application's runtime settings as one shared instance. It loads them from the
 * BuddyUI.Properties.Settings store when first created and writes each change back to that store
 * with an immediate Save. Alongside user options such as proxy and connection timing, it tracks a
 * pending software update from two sources: a list of download URLs plus a SHA-256 string, and an
 * MSI package at the path from UtilityFunctions.GetUpdatePath. updateSWUpdateState derives the
 * update state from those two sources. The state setter raises SWUpdateStateEvent only when the
 * value actually changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using BuddyOperation;
using Newtonsoft.Json;

namespace BuddyData
{
    public sealed class BuddySettings
    {
        /// <summary>
        /// Carries the new update state to SWUpdateStateEvent subscribers.
        /// </summary>
        public class SWUpdateStateEventArgs : EventArgs
        {
            public SWUpdateStates new_value;
        };

        /// <summary>
        /// Persisted as an int in the ProxyType setting, so the numeric values must stay stable: 0
        /// is NoProxy through 3 for ManualSocks.
        /// </summary>
        public enum ProxyTypes
        {
            NoProxy = 0,
            System,
            ManualHttp,
            ManualSocks,
        };

        public event EventHandler<SWUpdateStateEventArgs> SWUpdateStateEvent;

        public enum SWUpdateStates
        {
            NoUpdate = 0,
            Waiting,
            BusyDownloading,
            Downloaded,
        };

        /// <summary>
        /// Created once by the static initializer; with the constructor private, callers outside
        /// the class can only reach this object.
        /// </summary>
        static readonly BuddySettings instance = new BuddySettings();

        public static BuddySettings Instance
        {
            get { return instance; }
        }

        public ProxyTypes ProxyType { get; private set; }
        public string ProxyAddress { get; private set; } = "";
        public uint ProxyPort { get; private set; }

        public bool AutoDownload { get; private set; }
        public bool AutoMinimise { get; private set; }
        public bool DisconnectOnLock { get; private set; }

        public List<Tuple<Uri, bool>> DownloadURLs { get; private set; } = new List<Tuple<Uri, bool>>();
        public string DownloadSHA256 { get; private set; } = "";

        private string last_connected_id = "";
        public string LastConnectedID
        {
            get { return last_connected_id; }
            // Writes through to the stored LastConnectedProfile setting and saves at once, so
            // every assignment costs a settings save.
            set { last_connected_id = value; BuddyUI.Properties.Settings.Default.LastConnectedProfile = last_connected_id; BuddyUI.Properties.Settings.Default.Save(); }
        }

        private Tuple<string, string, string> last_connected_token_id = new Tuple<string, string, string>("", "", "");
        public Tuple<string, string, string> LastConnectedTokenIDs
        {
            get { return last_connected_token_id; }
            // Item1 to Item3 go to the stored system, certificate and profile IDs. Item3 lands in
            // the same LastConnectedProfile setting that LastConnectedID writes, so whichever
            // setter runs last decides that stored value.
            set
            {
                last_connected_token_id = value;
                BuddyUI.Properties.Settings.Default.LastConnectedSystem = last_connected_token_id.Item1;
                BuddyUI.Properties.Settings.Default.LastConnectedCertificate = last_connected_token_id.Item2;
                BuddyUI.Properties.Settings.Default.LastConnectedProfile = last_connected_token_id.Item3;
                BuddyUI.Properties.Settings.Default.Save();
            }
        }

        private bool fast_connect = false;
        public bool FastConnect
        {
            get { return fast_connect; }
            // This setter does not store FastConnect; only ApplyAppSettings saves it. Setting it
            // recalculates the connection timing: true gives a 20 s poll, 2 retries and a 2 s
            // wait, false gives 60 s, 3 retries and 5 s.
            set 
            {
                if( (fast_connect = value) == true )
                {
                    ServerPollTimeout = 20; //seconds
                    MaxConnectionRetry = 2;
                    RetryWaitTimeout = 2; //seconds
                }
                else
                {
                    ServerPollTimeout = 60; //seconds
                    MaxConnectionRetry = 3;
                    RetryWaitTimeout = 5; //seconds
                }
            }
        }

        private Version last_startup_version = new Version();
        public Version LastStartupVersion
        {
            get { return last_startup_version; }
            set { last_startup_version = value; BuddyUI.Properties.Settings.Default.LastStartupVersion = value.ToString(); BuddyUI.Properties.Settings.Default.Save(); }
        }

        public BuddySettings.SWUpdateStates SWUpdateState 
        { 
            get 
            { 
                return sw_update_state; 
            } 
            private set 
            {
                // Raises SWUpdateStateEvent synchronously on the caller's thread and only on a
                // change, so assigning the same value again stays silent.
                if(sw_update_state != value)
                {
                    sw_update_state = value;
                    SWUpdateStateEvent?.Invoke(this, new SWUpdateStateEventArgs { new_value = sw_update_state });
                }
            }
        }

        /// <summary>
        /// Starts as NoUpdate, the default enum value, so a first NoUpdate assignment raises no
        /// event.
        /// </summary>
        private BuddySettings.SWUpdateStates sw_update_state { get; set; }

        /// <summary>
        /// The constructor replaces these initial values, because it always sets FastConnect, which
        /// assigns all three.
        /// </summary>
        public uint ServerPollTimeout { get; private set; } = 60; //seconds
        public uint MaxConnectionRetry { get; private set; } = 5;
        public uint RetryWaitTimeout { get; private set; } = 5; //seconds

        /// <summary>
        /// Runs before any caller can hold the instance, so SWUpdateStateEvent has no subscribers
        /// yet and state changes made here notify nobody.
        /// </summary>
        private BuddySettings()
        {
            AutoDownload = BuddyUI.Properties.Settings.Default.AutoDownloadUpdate;
            AutoMinimise = BuddyUI.Properties.Settings.Default.AutoMinimise;
            DisconnectOnLock = BuddyUI.Properties.Settings.Default.DisconnectOnLock;
            ProxyType = (ProxyTypes)BuddyUI.Properties.Settings.Default.ProxyType;
            ProxyAddress = BuddyUI.Properties.Settings.Default.ProxyAddr;
            ProxyPort = BuddyUI.Properties.Settings.Default.ProxyPort;
            LastConnectedID = BuddyUI.Properties.Settings.Default.LastConnectedProfile;
            FastConnect = BuddyUI.Properties.Settings.Default.FastConnect;
            LastConnectedTokenIDs = new Tuple<string, string, string>(
                BuddyUI.Properties.Settings.Default.LastConnectedSystem,
                BuddyUI.Properties.Settings.Default.LastConnectedCertificate,
                BuddyUI.Properties.Settings.Default.LastConnectedProfile
                );

            // new Version throws on an empty or malformed stored string, and the fallback is the
            // running assembly's version. Either branch saves the result through the setter.
            try
            {
                LastStartupVersion = new Version(BuddyUI.Properties.Settings.Default.LastStartupVersion);
            }
            catch
            {
                LastStartupVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }



            /*********** Read/Write Update Settings ************/
            DownloadURLs = loadURLList();
            // The stored hash is read only when at least one URL was loaded, so a hash is never
            // kept without URLs.
            if (DownloadURLs.Count > 0)
            {
                DownloadSHA256 = BuddyUI.Properties.Settings.Default.DownloadSHA256;
            }
            else
            {
                DownloadSHA256 = string.Empty;
            }

            // clear settings if an update package was found
            if (DownloadSHA256 == string.Empty || findUpdatePackage() == true)
            {
                DownloadURLs.Clear();
                DownloadSHA256 = string.Empty;
                saveURLList(null, string.Empty);
            }

            // Must run after the URL list is settled, because the state depends on its count.
            updateSWUpdateState();
        }

        /// <summary>
        /// Each chained assignment updates the property and its stored setting together, and
        /// FastConnect also recalculates the timeouts. The single Save at the end persists all of
        /// them.
        /// </summary>
        public void ApplyAppSettings(bool auto_download, bool auto_minimise, bool disconnect_on_lock, ProxyTypes proxy_type, string proxy_address, uint proxy_port, bool fast_connect)
        {
            BuddyUI.Properties.Settings.Default.AutoDownloadUpdate = AutoDownload = auto_download;
            BuddyUI.Properties.Settings.Default.AutoMinimise = AutoMinimise = auto_minimise;

            BuddyUI.Properties.Settings.Default.DisconnectOnLock = disconnect_on_lock;
            DisconnectOnLock = disconnect_on_lock;

            ProxyType = proxy_type;
            BuddyUI.Properties.Settings.Default.ProxyType = (int)ProxyType;
            BuddyUI.Properties.Settings.Default.ProxyAddr = ProxyAddress = proxy_address;
            BuddyUI.Properties.Settings.Default.ProxyPort = ProxyPort = proxy_port;
            BuddyUI.Properties.Settings.Default.FastConnect = FastConnect = fast_connect;

            BuddyUI.Properties.Settings.Default.Save();
        }

        public void SaveUpdateInfo(List<Tuple<Uri, bool>> urls, string sha)
        {
            // Keeps the caller's list object rather than a copy, so later changes to it show up
            // here, and ClearUpdateInfo empties that same list in place.
            DownloadURLs = urls;
            DownloadSHA256 = sha;

            saveURLList(DownloadURLs, DownloadSHA256);

            // A non-empty list moves the state to Waiting.
            updateSWUpdateState();
        }

        public void ClearUpdateInfo()
        {
            DownloadURLs.Clear();
            DownloadSHA256 = string.Empty;

            saveURLList(null, string.Empty);

            updateSWUpdateState();
        }

        /// <summary>
        /// The only way to reach BusyDownloading; the next updateSWUpdateState call replaces it
        /// with one of the derived states.
        /// </summary>
        public void SetSWUpdateBusyDownloading()
        {
            SWUpdateState = SWUpdateStates.BusyDownloading;
        }

        /// <summary>
        /// Pending URLs take priority over a package on disk. URLs present give Waiting; otherwise
        /// a newer MSI gives Downloaded, and otherwise the state is NoUpdate. The package check can
        /// delete a stale MSI as a side effect.
        /// </summary>
        private void updateSWUpdateState()
        {
            if (DownloadURLs != null && DownloadURLs.Count > 0)
            {
                SWUpdateState = SWUpdateStates.Waiting;
            }
            else
            {
                if (findUpdatePackage())
                {
                    SWUpdateState = SWUpdateStates.Downloaded;
                }
                else
                {
                    SWUpdateState = SWUpdateStates.NoUpdate;
                }
            }
        }

        #region helper methods

        private void saveURLList(List<Tuple<Uri, bool>> urls, string sha)
        {
            // A null or empty list clears both stored values and ignores sha.
            if (urls == null || urls.Count == 0)
            {
                BuddyUI.Properties.Settings.Default.DownloadURLs = string.Empty;
                BuddyUI.Properties.Settings.Default.DownloadSHA256 = string.Empty;
                BuddyUI.Properties.Settings.Default.Save();
                return;
            }

            BuddyUI.Properties.Settings.Default.DownloadSHA256 = sha;
            // Stored as JSON, with each tuple written as Item1 and Item2 fields, which loadURLList
            // reads back.
            BuddyUI.Properties.Settings.Default.DownloadURLs = JsonConvert.SerializeObject(urls);
            BuddyUI.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Never returns null: a null or unparsable setting and a null JSON result all yield an
        /// empty list.
        /// </summary>
        private List<Tuple<Uri, bool>> loadURLList()
        {
            try
            {
                var urls = JsonConvert.DeserializeObject<List<Tuple<Uri, bool>>>(BuddyUI.Properties.Settings.Default.DownloadURLs);
                return urls ?? new List<Tuple<Uri, bool>>();
            }
            catch(ArgumentNullException)
            {
                return new List<Tuple<Uri, bool>>();
            }
            catch(JsonException)
            {
                return new List<Tuple<Uri, bool>>();
            }

        }

        /// <summary>
        /// Returns true only when the MSI exists and its ProductVersion is newer than the running
        /// assembly. Any exception, such as an unreadable MSI or an unparsable version string, is
        /// logged and yields false.
        /// </summary>
        private bool findUpdatePackage()
        {
            // prepare updater
            bool needsUpdate = false;
            string updatePath = UtilityFunctions.GetUpdatePath();

            try
            {
                if (File.Exists(updatePath))
                {
                    System.Version currentVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    string newVer = string.Empty;
                    using (Microsoft.Deployment.WindowsInstaller.Database db = new Microsoft.Deployment.WindowsInstaller.Database(updatePath))
                    {
                        // Reads ProductVersion from the MSI's Property table; when the result is
                        // not a string the value is null and is treated as empty below.
                        newVer = db.ExecuteScalar("SELECT `Value` FROM `Property` WHERE `Property` = 'ProductVersion'") as string;
                    }

                    // With no readable version the file stays on disk and false is returned.
                    if (!string.IsNullOrEmpty(newVer))
                    {
                        var msiVer = new System.Version(newVer);

						if (msiVer.CompareTo(currentVer) < 0)
						{
							Logging.AppLogWarning(BuddyUI.Properties.Resources.logUpdateSoftwareOlderThanCurrent);
							File.Delete(updatePath);
						}
						else if(msiVer.CompareTo(currentVer) > 0)
						{
							Logging.AppLogInformation(BuddyUI.Properties.Resources.logUpdateSoftwareNewerThanCurrent + newVer);
							needsUpdate = true;
						}
						else
						{
							// When the versions are equal, the package brings nothing new, so it
							// is deleted without logging.
							File.Delete(updatePath);
						}
					}
                }
            }
            catch (Exception err)
            {
                Logging.EventLogError(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString(), System.Reflection.MethodBase.GetCurrentMethod().ToString(), err.Message + "\n" + err.StackTrace);
            }

            return needsUpdate;
        }

        #endregion

    }
}
