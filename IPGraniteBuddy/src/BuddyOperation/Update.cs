using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BuddyData;
using BuddyUI;
using Resources = BuddyUI.Properties.Resources;

namespace BuddyOperation
{
    /// <summary>
    /// Downloads the software update that central management announced, and starts its installation.
    /// </summary>
    /// <remarks>
    /// The update's state is BuddySettings': Waiting while it is announced, BusyDownloading, then Downloaded once the
    /// package lies at UtilityFunctions.GetUpdatePath(). The main window installs it when it closes.
    /// </remarks>
    public static class Update
    {
        public static event EventHandler DownloadCompleteEvent;
        public static event EventHandler PerformUpdateEvent;

        /// <summary>
        /// DownloadLock guards Cancellation. A non-null Cancellation means a download is running,
        /// so StartDownload returns at once and CancelAll has something to cancel.
        /// </summary>
        private static readonly object DownloadLock = new object();
        private static CancellationTokenSource Cancellation = null;   // set while a download runs

        /// <summary>
        /// Whether an announced update can be downloaded now: some of its addresses are reachable only through the tunnel.
        /// </summary>
        public static bool IsDownloadPossible()
        {
            // In each address, Item2 true means it is reachable only through the tunnel, so it
            // counts only while connected. An empty address list gives false.
            return BuddySettings.Instance.DownloadURLs.Any(url => isReachable(url));
        }

        /// <summary>
        /// Installs a downloaded update (the main window closes for it), or downloads an announced one.
        /// </summary>
        /// <param name="caller">the window asking; a window other than the main window is closed first</param>
        public static void StartUpdate(Window caller)
        {
            switch (BuddySettings.Instance.SWUpdateState)
            {
                case BuddySettings.SWUpdateStates.Downloaded:
                    // The main window stays open: PerformUpdateEvent's handlers install when it
                    // closes. A null caller closes nothing.
                    if (caller != null && caller != Application.Current?.MainWindow)
                    {
                        caller.Close();
                    }
                    PerformUpdateEvent?.Invoke(caller, EventArgs.Empty);
                    break;
                case BuddySettings.SWUpdateStates.Waiting:
                    StartDownload();
                    break;
            }
        }

        /// <summary>
        /// Downloads the announced update in the background, trying its addresses in order, and checks it against its SHA-256.
        /// </summary>
        public static void StartDownload()
        {
            BuddySettings settings = BuddySettings.Instance;
            CancellationToken token;
            lock (DownloadLock)
            {
                // The check and the claim of Cancellation share one lock, so two callers cannot
                // both start a download.
                if (Cancellation != null || settings.SWUpdateState != BuddySettings.SWUpdateStates.Waiting || !IsDownloadPossible())
                {
                    return;
                }
                Cancellation = new CancellationTokenSource();
                token = Cancellation.Token;
            }

            // The full list is kept so that a failed download stores every announced address
            // again, including the tunnel-only ones skipped now.
            List<Tuple<Uri, bool>> urls = settings.DownloadURLs.ToList();
            string sha = settings.DownloadSHA256;
            // Reachability is taken once, here. A tunnel that drops during the download does not
            // remove its addresses.
            List<Uri> reachable = urls.Where(url => isReachable(url)).Select(url => url.Item1).ToList();
            settings.SetSWUpdateBusyDownloading();

            Task.Run(() =>
            {
                if (download(reachable, sha, token))
                {
                    Logging.AppLogInformation(Resources.logUpdateSoftware);
                    settings.ClearUpdateInfo();
                }
                else
                {
                    settings.SaveUpdateInfo(urls, sha);
                }

                // Cancellation is cleared before DownloadCompleteEvent, so a handler may start a
                // new download. The event is raised on a pool thread.
                lock (DownloadLock)
                {
                    Cancellation = null;
                }
                DownloadCompleteEvent?.Invoke(null, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Stops a running download.
        /// </summary>
        public static void CancelAll()
        {
            lock (DownloadLock)
            {
                Cancellation?.Cancel();
            }
        }

        private static bool isReachable(Tuple<Uri, bool> url)
        {
            return !url.Item2 || ApplicationContext.Instance.ConnectState == ApplicationContext.ConnectStates.Connected;
        }

        private static bool download(List<Uri> urls, string sha, CancellationToken token)
        {
            string update_path = UtilityFunctions.GetUpdatePath();
            // The download goes to a side file, so the update path only ever holds a package whose
            // hash matched.
            string part_path = update_path + ".part";

            foreach (Uri url in urls)
            {
                // A cancel between addresses skips the rest. A cancel during one makes CancelAsync
                // abort it, Wait throws, and the catch logs it.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    using (WebClient client = new WebClient())
                    using (token.Register(client.CancelAsync))
                    {
                        client.DownloadFileTaskAsync(url, part_path).Wait();
                    }

                    // computeSHA256 gives uppercase hex, so the comparison ignores case to accept
                    // a lowercase announced hash.
                    if (computeSHA256(part_path).Equals(sha, StringComparison.OrdinalIgnoreCase))
                    {
                        // File.Move fails when the target exists, hence the delete, which does
                        // nothing when there is no old package.
                        File.Delete(update_path);
                        File.Move(part_path, update_path);
                        return true;
                    }
                    Logging.AppLogError(Resources.logUpdateSoftwareIntegrityFailed);
                }
                catch
                {
                    Logging.AppLogError(Resources.logUpdateSoftwareDownloadFailed);
                }

                // After a failed download or hash, the side file is removed so the next address
                // starts fresh. Errors here are ignored.
                try
                {
                    File.Delete(part_path);
                }
                catch { }
            }

            return false;
        }

        private static string computeSHA256(string path)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // BitConverter writes "AB-CD-..."; without the dashes the 32 hash bytes become 64
                // hex characters.
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }
    }
}
