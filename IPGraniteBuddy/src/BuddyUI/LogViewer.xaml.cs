/*
 * Window that shows a log file's text and reloads it when the file system reports a write in the
 * log's folder. The constructor binds a small view model holding the log name, loads the log once,
 * then points a FileSystemWatcher at the log's directory and extension so changes call showLog.
 * showLog marshals the load onto the UI thread, and closing or disposing clears the log view,
 * which showLog checks, and disposes the watcher.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;

namespace BuddyUI
{
    /// <summary>
    /// Interaction logic for LogViewer.xaml
    /// </summary>
    public partial class LogViewer : Window, IDisposable
    {
        private readonly ViewModel view_model = new ViewModel();

        public LogViewer( string log_name, string log_path )
        {
            InitializeComponent();

            this.DataContext = view_model;
            view_model.LogName = log_name;

            this.LogPath = log_path;
            // Called with null event args, so a missing log throws here rather than being ignored
            // as it is for watcher events.
            showLog( null, null );

            watcher.Path = System.IO.Path.GetDirectoryName( LogPath );
            // Any file with the same extension in that folder triggers a reload, not only the log
            // itself.
            watcher.Filter = "*" + System.IO.Path.GetExtension( LogPath );
            watcher.NotifyFilter = System.IO.NotifyFilters.LastWrite;

            watcher.Changed += showLog;

            watcher.EnableRaisingEvents = true;
        }

        public string LogPath { get; private set; }

        private void showLog( object source, System.IO.FileSystemEventArgs e )
        {
            if ( string.IsNullOrWhiteSpace( LogPath ) )
            {
                throw new System.IO.FileNotFoundException();
            }
            if ( System.IO.File.Exists( LogPath ) == false )
            {
                if ( e != null )
                    return;     // a change in the folder while the log is gone: nothing to show
                throw new System.IO.FileNotFoundException();
            }

            // Watcher events arrive off the UI thread, so the document is replaced through the
            // Dispatcher; Invoke blocks the watcher thread until the load finishes.
            this.Dispatcher.Invoke( () =>
            {
                if ( logView == null )
                    return;     // the window has closed
                // FileShare.ReadWrite lets the file open while another writer still holds it open
                // for writing.
                using ( var fs = new System.IO.FileStream( LogPath, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite ) )
                {
                    var textRange = new TextRange( logView.Document.ContentStart, logView.Document.ContentEnd );
                    // Load replaces the whole document with the file's plain text, so each change
                    // rereads the full log.
                    textRange.Load( fs, System.Windows.DataFormats.Text );
                }
            } );
        }

        private void windowClosing( object sender, System.ComponentModel.CancelEventArgs e )
        {
            // Nulling logView makes any later showLog call return without touching the closed
            // window.
            logView = null;
            if ( watcher != null )
            {
                watcher.Dispose();
            }
            watcher = null;
        }

        #region IDisposable implementation
        private System.IO.FileSystemWatcher watcher = new System.IO.FileSystemWatcher();

        public void Dispose()
        {
            Dispose( true );
        }

        protected virtual void Dispose( Boolean disposing )
        {
            if ( disposing )
            {
                logView = null;
                if ( watcher != null )
                {
                    watcher.Dispose();
                }
            }
        }
        #endregion // IDisposable implementation

        sealed class ViewModel : BuddyViewModel
        {
            string log_name;

            public string LogName
            {
                get { return log_name; }
                set { setProperty( ref log_name, value, "LogName" ); }
            }
        }
    }
}
