using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using BuddyOperation;
using BuddyData;
using BuddyData.PKI;
using BuddyData.Algorithms;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using BuddyUI.Properties;
using System.Timers;
using Org.BouncyCastle.Pkcs;

namespace BuddyUI
{
    public partial class MainWindow : Window, IDisposable
    {
        public static RoutedCommand CmdNotConnectedNav = new RoutedCommand();
        public enum CmdParamNotConnectedNav
        {
            Profiles,
            Certificates,
            Algorithms,
            Settings,
            NetworkAndSharing,
            Update
        }

        public static RoutedCommand CmdAlwaysNav = new RoutedCommand();
        public enum CmdParamAlwaysNav
        {
            ApplicationLog,
            Download,
            About
        }

        public static RoutedCommand CmdConnect = new RoutedCommand();

        public static RoutedCommand CmdConnectionLog = new RoutedCommand();

        readonly ViewModel view_model = new ViewModel();

        #region Construction and Destruction
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = view_model;
        }
        #endregion

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = (HwndSource)PresentationSource.FromVisual(this); // Required for message peek.
            source.AddHook(new HwndSourceHook(WndProc));
        }

        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == UtilityFunctions.NativeMethods.WM_POPUPBUDDY)
            {
                ApplicationContext.Instance.MainWindowPopup(true);
            }
            return IntPtr.Zero;
        }

        #region Event (Async / Sync) Handlers        
        void contentRendered(object sender, EventArgs e)
        {
            if (CertificateCollection.Instance.processErrorList(ProfileCollection.ProfileErrors.LoadXML))
                MessageBox.Show(Properties.Resources.logProfileRecreate, Properties.Resources.msgMainCollectionsErrorTitle, MessageBoxButton.OK, MessageBoxImage.Warning);

            if (CertificateCollection.Instance.processErrorList(CertificateOperations.CertificateErrors.LoadXML))
                MessageBox.Show(Properties.Resources.logCertRecreate, Properties.Resources.msgMainCollectionsErrorTitle, MessageBoxButton.OK, MessageBoxImage.Warning);

            if (CertificateCollection.Instance.processErrorList(CertificateOperations.CertificateErrors.ImportCert))
            {
                if (MessageBox.Show(Properties.Resources.msgMainCollectionsCertImportBody1 + Environment.NewLine + Environment.NewLine + Properties.Resources.msgMainCollectionsCertImportBody2 + UtilityFunctions.GetOldCertificatePath(), Properties.Resources.msgMainCollectionsCertImportTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {                    
                    bool bContinue;
                    do
                    {
                        bContinue = false;

                        PasswordDialog pdlg = new PasswordDialog("Certificate Import", PasswordDialog.Types.Entry);
                        if (DialogHelper.ShowDialog(this, pdlg) == true)
                        {
                            try
                            {
                                CertificateCollection.Instance.importOldCert(pdlg.NewPassword);
                            }
                            catch (System.Security.Cryptography.CryptographicException)
                            {
                                MessageBox.Show(Properties.Resources.msgCertPassBody, Properties.Resources.msgCertPassTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                                bContinue = true;
                            }
                            catch (Org.BouncyCastle.Pkix.PkixCertPathBuilderException)
                            {
                                MessageBox.Show(Properties.Resources.msgCertChainValidationFailed, Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                                bContinue = false;
                            }
                            catch (InvalidDataException)
                            {
                                MessageBox.Show(Properties.Resources.msgCertNoBuddyCert, Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                                bContinue = false;
                            }
                            catch (NoMatchingCSRException)
                            {
                                MessageBox.Show(Properties.Resources.msgCSRNotFound, Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            catch (CertificateAttributeException ex)
                            {
                                MessageBox.Show(Properties.Resources.msgRequiredCertAttributes + " " + ex.Message, Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            catch (CertificateSubjectException)
                            {
                                MessageBox.Show(Properties.Resources.msgCertSubjectError, Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            catch (AlgSignTypeMismatch)
                            {
                                MessageBox.Show(Properties.Resources.msgCertTypeMismatch, Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            catch (PkcsException)
                            {
                                MessageBox.Show(Properties.Resources.msgCertPKCSError, Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            catch
                            {
                                MessageBox.Show(Properties.Resources.msgCertPKCSError, Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    } while (bContinue);
                }
                else
                {
                    CertificateCollection.Instance.moveOldCert();
                }
            }
        }

        void windowLoaded(object sender, RoutedEventArgs e)
        {            
            ApplicationContext.Instance.ConnectStateEvent += onConnectStateEvent;
            ApplicationContext.Instance.ConnectStatusEvent += onConnectStatusEvent;
            ApplicationContext.Instance.ByteCountsUpdateEvent += onByteCountsUpdateEvent;
            ApplicationContext.Instance.ConnectAssignedIPEvent += onConnectAssignedIPEvent;
            ApplicationContext.Instance.ConnectCipherNameEvent += onConnectCipherNameEvent;
            ApplicationContext.Instance.MainWindowPopupEvent += onMainWindowPopupEvent;
            ApplicationContext.Instance.ConnectFromTrayEvent += onConnectFromTrayEvent;
            CentralManagement.CentralManagementCompleteEvent += onCentralManagementCompleteEvent;
            Update.DownloadCompleteEvent += onDownloadCompleteEvent;
            Update.PerformUpdateEvent += onPerformUpdateEvent;

            ApplicationContext.Instance.ConnectionTimerEvent += onConnectionTimerEvent;

            // Check connect status on application start.
            if (ServiceComms.GetConnectingOrConnected())
            {
                ServiceComms.GetCurrentConnectionIndex();
                ApplicationContext.Instance.ConnectState = ApplicationContext.ConnectStates.Connected;
            }

            if(BuddySettings.Instance.SWUpdateState == BuddySettings.SWUpdateStates.Waiting)
            {
                if (Update.IsDownloadPossible())
                {
                    if (MessageBox.Show(Properties.Resources.msgMainDownloadUpdateBody, Properties.Resources.msgMainDownloadUpdateTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        Update.StartDownload();
                    }
                }
            }
        }

        void windowActivated(object sender, EventArgs e)
        {
            view_model.checkHealth(); 
        }

        void windowStateChanged(object sender, EventArgs e)
        {
            ShowInTaskbar = WindowState != WindowState.Minimized;
        }

        void windowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (view_model.ConnectState == ApplicationContext.ConnectStates.Connected ||
                view_model.ConnectState == ApplicationContext.ConnectStates.BusyConnecting)
            {
                if (MessageBox.Show(BuddyUI.Properties.Resources.msgMainExitBody,
                    Properties.Resources.msgMainExitTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                }
            }

            if (!e.Cancel)
            {
                DialogHelper.ShowDialog(this, new WaitingDialog());
            }
           
        }
         
        void windowClosed(object sender, EventArgs e)
        {
            string full_path = UtilityFunctions.GetUpdatePath();
            if (File.Exists(full_path) && 
                BuddySettings.Instance.SWUpdateState == BuddySettings.SWUpdateStates.Downloaded && 
                MessageBox.Show(BuddyUI.Properties.Resources.msgMainInstallUpdateBody,
                Properties.Resources.msgMainInstallUpdateTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                System.Diagnostics.Process.Start(full_path);
            }
        }
        
        #endregion

        #region IDisposable
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ApplicationContext.Instance.ConnectStateEvent -= onConnectStateEvent;
                ApplicationContext.Instance.ConnectStatusEvent -= onConnectStatusEvent;
                ApplicationContext.Instance.ByteCountsUpdateEvent -= onByteCountsUpdateEvent;
                ApplicationContext.Instance.ConnectAssignedIPEvent -= onConnectAssignedIPEvent;
                ApplicationContext.Instance.ConnectCipherNameEvent -= onConnectCipherNameEvent;
                ApplicationContext.Instance.MainWindowPopupEvent -= onMainWindowPopupEvent;
                ApplicationContext.Instance.ConnectFromTrayEvent -= onConnectFromTrayEvent;
                CentralManagement.CentralManagementCompleteEvent -= onCentralManagementCompleteEvent;
                Update.DownloadCompleteEvent -= onDownloadCompleteEvent;
                Update.PerformUpdateEvent -= onPerformUpdateEvent;
                ApplicationContext.Instance.ConnectionTimerEvent -= onConnectionTimerEvent;
                view_model.Dispose();                
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        #region View-Model
        sealed class ViewModel : BuddyViewModel, IDisposable
        {
            public ObservableCollection<BuddyConnectionStats> ConnectionStats { get; private set; } = new ObservableCollection<BuddyConnectionStats>();
            public ObservableCollection<ConnectionToken> ConnectionTokens { get; set; } = new ObservableCollection<ConnectionToken>();
            ConnectionToken selected_token;
            public bool[] Hint { get => hint; }
            string description;
            CertificateOperations.CertificateStatuses certificate_status;
            string certificate_info;
            string connection_info1;
            string connection_info2;
            string connection_info3;
            BuddyStatusIcon.Icons status_bar_icon;
            string status_bar_text;
            TimeSpan status_bar_timer;

            double s_max;
            double r_max;
            ulong s_tot;
            ulong r_tot;

            readonly System.Timers.Timer intervalTimer = new System.Timers.Timer();

            bool[] hint = new bool[System.Enum.GetNames(typeof(HealthCheck.HealthCheckIDs)).Length];

            public ViewModel()
            {
                ConnectionStats.Add(new BuddyConnectionStats("Sent:"));
                ConnectionStats.Add(new BuddyConnectionStats("Received:"));

                LoadConnectionTokens(null);
                SetConnectionStats(0, 0, 0);
                intervalTimer.Elapsed += onIntervalTimer;
                checkHealth();
            }
            ApplicationContext.ConnectStates connect_state = ApplicationContext.Instance.ConnectState;

            public void LoadConnectionTokens(ConnectionToken selected_token)
            {
                SelectedToken = null;

                ConnectionTokens.Clear();
                foreach (var token in IPGSystemCollection.Instance.getConnectionTokens())
                {
                    ConnectionTokens.Add(token);
                }

                if (selected_token == null || !selected_token.isUsable() || !ConnectionTokens.Contains(selected_token))
                {
                    var connection_token = IPGSystemCollection.Instance.getConnectionToken(
                        BuddySettings.Instance.LastConnectedTokenIDs.Item1,
                        BuddySettings.Instance.LastConnectedTokenIDs.Item2,
                        BuddySettings.Instance.LastConnectedTokenIDs.Item3);

                    if (connection_token != null && connection_token.isUsable())
                    {
                        SelectedToken = connection_token;
                    }
                    else if (ConnectionTokens.Count > 0)
                    {
                        SelectedToken = ConnectionTokens[0];
                    }
                }
                else
                {
                    SelectedToken = selected_token;
                }
            }

            public ApplicationContext.ConnectStates ConnectState
            {
                get { return connect_state; }
                set { setProperty(ref connect_state, value); }
            }

            public ConnectionToken SelectedToken
            {
                get { return this.selected_token; }
                set
                {
                    setProperty(ref selected_token, value);
                    if (value != null)
                    {
                        Description = selected_token.Profile.Description;
                        CertificateStatus = CertificateCollection.Instance.getStatus(selected_token.Certificate, out string cert_info);
                        CertificateInfo = cert_info;
                    }
                }
            }

            public string Description
            {
                get { return this.description; }
                set { setProperty(ref description, value); }
            }

            public CertificateOperations.CertificateStatuses CertificateStatus
            {
                get { return this.certificate_status; }
                private set { setProperty(ref certificate_status, value); }
            }

            public string CertificateInfo
            {
                get { return this.certificate_info; }
                private set { setProperty(ref certificate_info, value); }
            }

            public string ConnectionInfo1
            {
                get { return this.connection_info1; }
                set { setProperty(ref connection_info1, value); }
            }

            public string ConnectionInfo2
            {
                get { return this.connection_info2; }
                set { setProperty(ref connection_info2, value); }
            }

            public string ConnectionInfo3
            {
                get { return this.connection_info3; }
                set {  setProperty(ref connection_info3, value); }
            }

            public void checkHealth()
            {
                hint = HealthCheck.CheckHealth();
                onPropertyChanged("Hint");
            }

            public BuddyStatusIcon.Icons StatusBarIcon
            {
                get { return this.status_bar_icon; }
                set { setProperty(ref status_bar_icon, value); }
            }

            public string StatusBarText
            {
                get { return this.status_bar_text; }
                set { setProperty(ref status_bar_text, value); }
            }

            public TimeSpan StatusBarTimer
            {
                get { return this.status_bar_timer; }
                set { setProperty(ref status_bar_timer, value); }
            }

            public void SetConnectionStats(UInt64 bytes_in, UInt64 bytes_out, int interval)
            {
                if (interval != 0)
                {
                    if (bytes_out > s_tot)
                    {
                        double s = ((bytes_out - s_tot) / ((double)interval)) * 8;
                        s_max = Math.Max(s_max, s);
                        ConnectionStats[0].Current = BuddyConnectionStats.FormatBitsPerSec(s);
                    }

                    if (bytes_in > r_tot)
                    {
                        double r = ((bytes_in - r_tot) / ((double)interval)) * 8;
                        r_max = Math.Max(r_max, r);
                        ConnectionStats[1].Current = BuddyConnectionStats.FormatBitsPerSec(r);
                    }

                    s_tot = bytes_out;
                    r_tot = bytes_in;

                    intervalTimer.Interval = (interval + 1) * 1000; // Use server interval which resets when it receives a query...add 1 second to stop possible miss.
                    intervalTimer.Start();                  

                    ConnectionStats[0].Max = BuddyConnectionStats.FormatBitsPerSec(s_max);
                    ConnectionStats[0].Total = BuddyConnectionStats.FormatBytes(s_tot);

                    ConnectionStats[1].Max = BuddyConnectionStats.FormatBitsPerSec(r_max);
                    ConnectionStats[1].Total = BuddyConnectionStats.FormatBytes(r_tot);
                }
                else
                {
                    s_max = 0;
                    r_max = 0;
                    s_tot = 0;
                    r_tot = 0;
                    intervalTimer.Stop();

                    ConnectionStats[0].Reset();
                    ConnectionStats[1].Reset();
                }

                onPropertyChanged("ConnectionStats");
            }

            private void onIntervalTimer(object source, ElapsedEventArgs e)
            {
                ConnectionStats[0].Current = BuddyConnectionStats.FormatBitsPerSec(0);
                ConnectionStats[1].Current = BuddyConnectionStats.FormatBitsPerSec(0);

                onPropertyChanged("ConnectionStats");
            }

            
            #region IDisposable
            private void Dispose(bool disposing)
            {
                if (disposing)
                {
                    intervalTimer.Elapsed -= onIntervalTimer;
                    intervalTimer.Dispose();
                }
            }
            public void Dispose()
            {
                Dispose(true);
            }
            #endregion
        }
        #endregion

        #region Command Event (Async / Sync) Handlers

        void execNotConnectedNav(object sender, ExecutedRoutedEventArgs e)
        {
            CmdParamNotConnectedNav param = (CmdParamNotConnectedNav)e.Parameter; 

            ConnectionToken prev_selected = view_model.SelectedToken;

            switch (param)
            {               
                case CmdParamNotConnectedNav.Profiles:
                    DialogHelper.ShowDialog(this, new ProfileDetails(view_model.SelectedToken));
                    this.Dispatcher.Invoke(() => { view_model.LoadConnectionTokens(prev_selected); });
                    break;

                case CmdParamNotConnectedNav.Certificates:                    
                    DialogHelper.ShowDialog(this, new CertificateDetails());                    
                    this.Dispatcher.Invoke(() => { view_model.LoadConnectionTokens(prev_selected); });
                    break;

                case CmdParamNotConnectedNav.Algorithms:
                    DialogHelper.ShowDialog(this, new AlgorithmDetails());
                    break;

                case CmdParamNotConnectedNav.Settings:
                    DialogHelper.ShowDialog(this, new SettingsWindow());
                    break;

                case CmdParamNotConnectedNav.NetworkAndSharing:
                    System.Diagnostics.Process.Start(System.IO.Path.Combine(Environment.SystemDirectory, "control.exe"), "/name Microsoft.NetworkAndSharingCenter");
                    break;

                case CmdParamNotConnectedNav.Update:
                    Update.StartUpdate(this);
                    break;

                default:
                    break;
            }

            view_model.checkHealth();
        }

        void canexecNotConnectedNav(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (ApplicationContext.Instance.ConnectState == ApplicationContext.ConnectStates.Disconnected);
        }

        void execAlwaysNav(object sender, ExecutedRoutedEventArgs e)
        {
            CmdParamAlwaysNav param = (CmdParamAlwaysNav)e.Parameter;

            switch (param)
            {               
                case CmdParamAlwaysNav.ApplicationLog:
                    try
                    {
                        DialogHelper.ShowDialog(this, new LogViewer("Application Log", UtilityFunctions.GetAppLogPath()));
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        MessageBox.Show(Properties.Resources.msgMainLogNotFoundBody, Properties.Resources.msgMainLogNotFoundTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    break;

                case CmdParamAlwaysNav.Download:
                    Update.StartDownload();
                    break;

                case CmdParamAlwaysNav.About:
                    DialogHelper.ShowDialog(this, new AboutWindow());
                    break;

                default:
                    break;
            }
        }
        void canexecAlwaysNav(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        void execConnect(object sender, ExecutedRoutedEventArgs e)
        {
            if (ApplicationContext.Instance.ConnectState == ApplicationContext.ConnectStates.Connected)
            {
                CentralManagement.CancelAll();
                Update.CancelAll();
                ServiceComms.Disconnect();
            }
            else if (canConnect())
            {
#if !TESTING
                if (CertificateCollection.Instance.getStatus(view_model.SelectedToken.Certificate, out string cert_status) == CertificateOperations.CertificateStatuses.Warn)
                {
                    MessageBox.Show(cert_status, Properties.Resources.msgMainCertificateWarningTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
#endif
                bool bContinue;
                bool bPasswordOK = false;
                do
                {
                    PasswordDialog pdlg = new PasswordDialog("Connecting to " + view_model.SelectedToken.ToString(), PasswordDialog.Types.Entry);

                    bContinue = DialogHelper.ShowDialog(this, pdlg).Value;
                    if (bContinue)
                    {
                        try
                        {
                            CertificateCollection.Instance.bc_unlock(pdlg.NewPassword, view_model.SelectedToken.Certificate); // Just to makes sure incorrect passwords are detected.
                            Logging.ClearConnectionLog(view_model.SelectedToken);
                            bPasswordOK = true;

                            BuddySettings.Instance.LastConnectedTokenIDs = view_model.SelectedToken.getTokenIDs();
                        }
                        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException || ex is PkcsException)
                        {
                            MessageBox.Show("Incorrect certificate password, could not establish a connection.", "Incorrect Password", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
                while (!bPasswordOK && bContinue);

                if (bPasswordOK)
                {
                    Update.CancelAll(); // Cancel Auto Downloads if running.
                    ServiceComms.StartConnectionHunt(view_model.SelectedToken);

                    if (BuddySettings.Instance.AutoMinimise)
                        ApplicationContext.Instance.MainWindowPopup(false);

                    try
                    {
                        if (DialogHelper.ShowDialog(this, new ConnectionStatus(ConnectionStatus.Types.ConnectProfile, view_model.SelectedToken.Profile)) == false)
                        {
                            ServiceComms.Disconnect();
                            ApplicationContext.Instance.MainWindowPopup(true);
                        }
                    }
                    catch { }
                }
            }
        }
        void canexecConnect(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (canConnect() || canDisconnect());
        }

        bool canConnect()
        {
            return view_model.SelectedToken != null &&
                view_model.SelectedToken.isUsable() &&
                (ApplicationContext.Instance.ConnectState == ApplicationContext.ConnectStates.Disconnected) &&
                (view_model.CertificateStatus == CertificateOperations.CertificateStatuses.OK || view_model.CertificateStatus == CertificateOperations.CertificateStatuses.Warn);
        }
        bool canDisconnect()
        {
            return (ApplicationContext.Instance.ConnectState == ApplicationContext.ConnectStates.Connected);
        }

        void execConnectionLog(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                DialogHelper.ShowDialog(this, new LogViewer(view_model.SelectedToken.ToString(), view_model.SelectedToken.getLogPath()));
            }
            catch (System.IO.FileNotFoundException)
            {
                MessageBox.Show(Properties.Resources.msgMainLogNotFoundBody, Properties.Resources.msgMainLogNotFoundTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        void canexecConnectionLog(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (view_model.SelectedToken != null);
        }
        #endregion

        #region Buddy Client Event Handlers

        void onConnectStateEvent(object sender, ApplicationContext.ApplicationContextEventArgs e)
        {
            ApplicationContext.ConnectStates connect_state = (ApplicationContext.ConnectStates)e.new_value;

            if (connect_state == view_model.ConnectState)
                return;

            view_model.ConnectState = connect_state;

            if (connect_state == ApplicationContext.ConnectStates.Connected)
            {
                ServiceComms.GetConnectionInfo(view_model.SelectedToken.Certificate.getAlgorithmStore());
                List<Connection> conns = view_model.SelectedToken.Profile.getOrderedConnections();
                if (ApplicationContext.Instance.ConnectionIndex >= 0 && ApplicationContext.Instance.ConnectionIndex < conns.Count)
                {
                    Logging.AppLogInformation(String.Format("Connected to {0} > Profile: {1}, Assigned IP: {2}", conns[ApplicationContext.Instance.ConnectionIndex].GatewayAddress, view_model.SelectedToken.ToString(), ApplicationContext.Instance.AssignedIP));
                    view_model.ConnectionInfo1 = String.Format("Gateway: {0}", conns[ApplicationContext.Instance.ConnectionIndex].GatewayAddress);
                }
                view_model.StatusBarIcon = BuddyStatusIcon.Icons.Ok;
                view_model.StatusBarText = Properties.Resources.srvConnStatusCONNECTED;
                CentralManagement.StartCentralManagement(view_model.SelectedToken);
            }
            else if (connect_state == ApplicationContext.ConnectStates.BusyConnecting)
            {
                view_model.ConnectionInfo1 = Properties.Resources.srvConnStatusCONNECTING + "...";
                view_model.StatusBarIcon = BuddyStatusIcon.Icons.Busy;
            }
            else if (connect_state == ApplicationContext.ConnectStates.BusyDisconnecting)
            {
                view_model.ConnectionInfo1 = Properties.Resources.srvConnStatusDISCONNECTING + "...";
                view_model.StatusBarIcon = BuddyStatusIcon.Icons.Busy;
            }
            else
            {
                this.Dispatcher.Invoke(() => { view_model.LoadConnectionTokens(view_model.SelectedToken); });
                view_model.StatusBarTimer = TimeSpan.Zero;
                view_model.ConnectionInfo1 = "Currently not connected.";                
                view_model.ConnectionInfo2 = "";
                view_model.ConnectionInfo3 = "";
                view_model.SetConnectionStats(0, 0, 0);
                view_model.StatusBarIcon = BuddyStatusIcon.Icons.Empty;
                view_model.StatusBarText = "";

                if (CertificateCollection.Instance.removeAlgorithmFromCert(view_model.SelectedToken.Certificate, remove_algorithms))
                {
                    remove_algorithms = new List<Algorithm>();
                    Logging.AppLogInformation(Properties.Resources.logMainManageAlg);
                }

                foreach (string log in remove_logs)
                {
                    CertificateCollection.Instance.RemoveConnectionLog(log);
                }

                view_model.checkHealth();
            }

            CommandManager.InvalidateRequerySuggested();
        }

        void onConnectStatusEvent(object sender, ApplicationContext.ApplicationContextEventArgs e)
        {
            view_model.StatusBarText = ((ApplicationContext.ConnectStatuses)e.new_value).Status;
            view_model.StatusBarIcon = ((ApplicationContext.ConnectStatuses)e.new_value).Icon;
        }

        void onConnectAssignedIPEvent(object sender, ApplicationContext.ApplicationContextEventArgs e)
        {
            view_model.ConnectionInfo2 = String.Format("Assigned IP: {0}", (string)e.new_value);
        }

        void onConnectCipherNameEvent(object sender, ApplicationContext.ApplicationContextEventArgs e)
        {
            view_model.ConnectionInfo3 = String.Format("Algorithm Used: {0}", (string)e.new_value);
        }

        void onByteCountsUpdateEvent(object sender, ApplicationContext.ApplicationContextEventArgs e)
        {
            if (ApplicationContext.Instance.ConnectState != ApplicationContext.ConnectStates.Disconnected)
            {
                Tuple<UInt64, UInt64, int> stats = (Tuple<UInt64, UInt64, int>)e.new_value;
                view_model.SetConnectionStats(stats.Item1, stats.Item2, stats.Item3);
            }
        }

        void onConnectionTimerEvent(object sender, ApplicationContext.ApplicationContextEventArgs e)
        {
            try
            {
                view_model.StatusBarTimer = (TimeSpan)e.new_value;
            }
            catch
            {
                view_model.StatusBarTimer = new TimeSpan(0, 0, 0);
            }
        }

        void onMainWindowPopupEvent(object sender, ApplicationContext.ApplicationContextEventArgs e)
        {
            if ((bool)e.new_value)
            {
                WindowState = WindowState.Normal;
                this.Focus();
                Activate();
            }
            else
            {
                WindowState = WindowState.Minimized;
            }
        }

        void onConnectFromTrayEvent(object sender, ApplicationContext.ApplicationContextEventArgs e)
        {
            ConnectionToken token = (ConnectionToken)e.new_value;

            if (token != null)
            {
                this.Dispatcher.Invoke(() => { view_model.LoadConnectionTokens(token); });
                execConnect(this, null);
            }
            else
            {
                if (canDisconnect())
                {
                    execConnect(this, null);
                }
            }

            if (!canConnect() && !canDisconnect())
            {
                ApplicationContext.Instance.MainWindowPopup(true);
            }
        }

        List<Algorithm> remove_algorithms = new List<Algorithm>();
        List<string> remove_logs = new List<string>();

        void onCentralManagementCompleteEvent(object sender, CentralManagement.CentralManagementCompleteEventArgs e)
        {
            view_model.checkHealth();

            if (BuddySettings.Instance.AutoDownload)
                Update.StartDownload();

            remove_algorithms = e.algorithms_to_remove;
            remove_logs = e.logs_to_remove;
        }

        void onDownloadCompleteEvent(object sender, EventArgs e)
        {
            view_model.checkHealth();
        }

        void onPerformUpdateEvent(object sender, EventArgs e)
        {
            if (BuddySettings.Instance.SWUpdateState == BuddySettings.SWUpdateStates.Downloaded)
            {
                Close();
            }
        }
        #endregion
    }
}
