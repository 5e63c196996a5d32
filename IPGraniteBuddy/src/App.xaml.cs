using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using BuddyData;
using BuddyData.PKI;
using BuddyOperation;
using Forms = System.Windows.Forms;

namespace BuddyUI
{
    /// <summary>
    /// The client's start: one instance per user session, its settings and data loaded and checked, the tray icon
    /// and the main window.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Without a "Global\" prefix the mutex name lives in the session namespace, so each user
        /// session gets its own single instance.
        /// </summary>
        private const string SingleInstanceName = "IP-Granite Buddy";

        private Mutex single_instance;
        private bool owns_single_instance;
        private Forms.NotifyIcon tray;
        private MainWindow main_window;

        #region Start and Exit
        /// <summary>
        /// Starts the client, or brings up the window of the one already running and exits.
        /// </summary>
        void applicationStartup(object sender, StartupEventArgs e)
        {
            // owns_single_instance is true only when this call created the mutex and so owns it; a
            // second start in the same session gets false.
            single_instance = new Mutex(true, SingleInstanceName, out owns_single_instance);
            if (!owns_single_instance)
            {
                // The running instance is asked by broadcast to show its window; this process
                // exits before loading settings, certificates or systems.
                UtilityFunctions.NativeMethods.PostMessage(UtilityFunctions.NativeMethods.HWND_BROADCAST, UtilityFunctions.NativeMethods.WM_POPUPBUDDY, IntPtr.Zero, IntPtr.Zero);
                Shutdown();
                return;
            }

            // Must stay ahead of every other use of BuddySettings, as the remarks of checkVersion
            // explain.
            checkVersion();
            Logging.CleanupAppLog();

            try
            {
                _ = CertificateCollection.Instance; // loads the certificates; their load errors wait for MainWindow.contentRendered
                IPGSystemCollection.Instance.searchMissingCertificateInfo();
                IPGSystemCollection.Instance.validateData();
            }
            catch (Exception ex)
            {
                // tray and main_window are still null here; applicationExit allows for that with
                // its null checks.
                Logging.AppLogError(ex.Message);
                MessageBox.Show(BuddyUI.Properties.Resources.msgProgramUnrecoverableBody, BuddyUI.Properties.Resources.msgProgramUnrecoverableTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            createTray();

            main_window = new MainWindow();
            MainWindow = main_window;
            main_window.Show();
        }

        /// <summary>
        /// Removes the tray icon and releases the main window, the application context and the single instance.
        /// </summary>
        void applicationExit(object sender, ExitEventArgs e)
        {
            // Unsubscribed before the tray and the context are disposed, so the context no longer
            // calls into this App while it is torn down.
            ApplicationContext.Instance.ConnectStateEvent -= onConnectStateEvent;
            ApplicationContext.Instance.NewBalloonEvent -= onNewBalloonEvent;
            tray?.Dispose();
            main_window?.Dispose();
            ApplicationContext.Instance.Dispose();

            // ReleaseMutex throws unless the calling thread owns the mutex; only the process that
            // created it owns it, and Startup and Exit both run on the dispatcher thread.
            if (owns_single_instance)
                single_instance.ReleaseMutex();
            // A second instance only closes its own handle, which leaves the running instance's
            // ownership as it is.
            single_instance?.Dispose();
        }

        /// <summary>
        /// On the first start of another version, takes over the user settings of the version before and records
        /// this version as the last one started.
        /// </summary>
        /// <remarks>
        /// The stored version is compared before BuddySettings is first used: its constructor reads the settings and
        /// stores this version when none is stored, as it is after an update.
        /// </remarks>
        private static void checkVersion()
        {
            Version current = Assembly.GetExecutingAssembly().GetName().Version;

            // After an update the new version's settings start from their defaults, so the stored
            // string differs and Upgrade copies the user settings of the version before.
            if (BuddyUI.Properties.Settings.Default.LastStartupVersion != current.ToString())
                BuddyUI.Properties.Settings.Default.Upgrade();

            if (BuddySettings.Instance.LastStartupVersion != current)
                BuddySettings.Instance.LastStartupVersion = current;
        }
        #endregion

        #region Tray Icon
        /// <summary>
        /// Shows the tray icon, which follows the connect state, shows the balloons and offers the connection tokens.
        /// </summary>
        private void createTray()
        {
            tray = new Forms.NotifyIcon
            {
                Icon = BuddyUI.Properties.Resources.BuddyIcon,
                Text = "IP-Granite Buddy",
                ContextMenuStrip = new Forms.ContextMenuStrip(),
                Visible = true
            };
            tray.ContextMenuStrip.Opening += trayMenuOpening;
            tray.DoubleClick += (s, a) => ApplicationContext.Instance.MainWindowPopup(true);

            ApplicationContext.Instance.ConnectStateEvent += onConnectStateEvent;
            ApplicationContext.Instance.NewBalloonEvent += onNewBalloonEvent;
        }

        /// <summary>
        /// Builds the menu as it opens: the connection tokens, Disconnect, the window and Exit.
        /// </summary>
        private void trayMenuOpening(object sender, CancelEventArgs e)
        {
            Forms.ToolStripItemCollection items = tray.ContextMenuStrip.Items;
            ApplicationContext.ConnectStates state = ApplicationContext.Instance.ConnectState;

            // Rebuilt on every opening so the token list and the enabled states follow the current
            // connect state.
            items.Clear();
            foreach (ConnectionToken token in IPGSystemCollection.Instance.getConnectionTokens().OrderBy(t => t.ToString()))
            {
                // Tokens can be chosen only while disconnected; each handler captures its own
                // token, since foreach gives each pass a fresh variable.
                items.Add(token.ToString(), null, (s, a) => connectFromTray(token)).Enabled = state == ApplicationContext.ConnectStates.Disconnected;
            }
            items.Add(new Forms.ToolStripSeparator());
            // A null token stands for disconnect here; it is offered only while connected.
            items.Add("Disconnect", null, (s, a) => ApplicationContext.Instance.ConnectFromTray(null)).Enabled = state == ApplicationContext.ConnectStates.Connected;
            items.Add("Open IP-Granite Buddy", null, (s, a) => ApplicationContext.Instance.MainWindowPopup(true));
            items.Add(new Forms.ToolStripSeparator());
            items.Add("Exit", null, (s, a) => main_window?.Close());

            e.Cancel = false; // the menu was empty when it was asked to open
        }

        /// <summary>
        /// Connects with the token through the main window, brought up first, unless its certificate is missing.
        /// </summary>
        private void connectFromTray(ConnectionToken token)
        {
            // With the certificate missing only a balloon appears; neither the window nor a
            // connection attempt follows.
            if (CertificateCollection.Instance.getStatus(token.Certificate, out string status_text) == CertificateOperations.CertificateStatuses.Missing)
            {
                showBalloon(BuddyUI.Properties.Resources.msgTrayCertificateMissingTitle, status_text, BuddyStatusIcon.Icons.Error);
                return;
            }

            ApplicationContext.Instance.MainWindowPopup(true); // the password dialog is owned by the main window
            ApplicationContext.Instance.ConnectFromTray(token);
        }

        private void onConnectStateEvent(object sender, ApplicationContext.ApplicationContextEventArgs e)
        {
            // Only the bool crosses to the dispatcher; the event arguments are read on the raising
            // thread.
            bool connected = (ApplicationContext.ConnectStates)e.new_value == ApplicationContext.ConnectStates.Connected;
            // The icon is changed on the dispatcher thread whatever thread raised the event;
            // BeginInvoke doesn't wait for it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (tray != null)
                    tray.Icon = connected ? BuddyUI.Properties.Resources.BuddyConnected : BuddyUI.Properties.Resources.BuddyIcon;
            }));
        }

        private void onNewBalloonEvent(object sender, ApplicationContext.ApplicationContextEventArgs e)
        {
            ApplicationContext.BalloonInfo balloon = (ApplicationContext.BalloonInfo)e.new_value;
            // Shown on the dispatcher thread; the raising thread doesn't wait for the balloon.
            Dispatcher.BeginInvoke(new Action(() => showBalloon(balloon.title, balloon.message, balloon.icon)));
        }

        private void showBalloon(string title, string message, BuddyStatusIcon.Icons icon)
        {
            if (tray == null || String.IsNullOrEmpty(message))
                return; // a balloon needs a text

            Forms.ToolTipIcon tip_icon;
            switch (icon)
            {
                case BuddyStatusIcon.Icons.Info:
                    tip_icon = Forms.ToolTipIcon.Info;
                    break;
                case BuddyStatusIcon.Icons.Warning:
                    tip_icon = Forms.ToolTipIcon.Warning;
                    break;
                case BuddyStatusIcon.Icons.Error:
                    tip_icon = Forms.ToolTipIcon.Error;
                    break;
                // Any other icon value shows the balloon without an icon.
                default:
                    tip_icon = Forms.ToolTipIcon.None;
                    break;
            }
            // The timeout is in milliseconds; newer Windows versions apply the system notification
            // setting instead.
            tray.ShowBalloonTip(5000, title, message, tip_icon);
        }
        #endregion
    }
}
