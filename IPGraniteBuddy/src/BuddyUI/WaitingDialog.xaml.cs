/*
 * Small wait window that runs one background task and closes itself when it ends. The
 * parameterless constructor runs the shutdown sequence that cancels management and update work and
 * disconnects from the service; the other constructor generates a CSR and keys from the given
 * request and password. The BackgroundWorker lives in a static field, so each new dialog replaces
 * the one seen by every instance, and closing the window detaches the handlers and requests
 * cancellation.
 */
using System;
using System.Windows;
using System.ComponentModel;
using BuddyData.PKI;
using BuddyOperation;

namespace BuddyUI {
	/// <summary>
	/// Interaction logic for WaitindDialog.xaml
	/// </summary>
	public partial class WaitingDialog : Window {
		private static BackgroundWorker waitingWorker;
		private readonly ViewModel view_model = new ViewModel();

		public WaitingDialog() {
			InitializeComponent();
			DataContext = view_model;
			view_model.WindowTitle = "Closing IP-Granite Buddy";
			view_model.WaitMessage = "Please wait while the connection is terminated";
			WaitingDialog.waitingWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
			WaitingDialog.waitingWorker.DoWork += new DoWorkEventHandler(disconnectDoWork);
			WaitingDialog.waitingWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WaitWorkerCompleted);
			WaitingDialog.waitingWorker.RunWorkerAsync();
		}
		public WaitingDialog(CSR csr, String password) {
			InitializeComponent();
			DataContext = view_model;
			view_model.WindowTitle = "Generating CSR";
			view_model.WaitMessage = "Please wait while the CSR and keys are generated";
			WaitingDialog.waitingWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
			WaitingDialog.waitingWorker.DoWork += new DoWorkEventHandler(GenerateCSRDoWork);
			WaitingDialog.waitingWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WaitWorkerCompleted);
			// BackgroundWorker passes one argument object, so the request and password travel
			// together as a tuple that GenerateCSRDoWork unpacks.
			Tuple<CSR, string> arguments = new Tuple<CSR, string>(csr, password);
			WaitingDialog.waitingWorker.RunWorkerAsync(arguments);
		}

		/// <summary>
		/// Detaches both possible DoWork handlers, since either constructor may have attached one,
		/// then asks the worker to cancel.
		/// </summary>
		private void windowClosing(object sender, CancelEventArgs e) {
			WaitingDialog.waitingWorker.DoWork -= new DoWorkEventHandler(GenerateCSRDoWork);
			WaitingDialog.waitingWorker.DoWork -= new DoWorkEventHandler(disconnectDoWork);
			WaitingDialog.waitingWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(WaitWorkerCompleted);
			WaitingDialog.waitingWorker.CancelAsync();
		}

		#region Background workers
		/// <summary>
		/// A failure is reported by message box and swallowed, and Result is still set to true, so
		/// the progress bar ends full either way.
		/// </summary>
		private void GenerateCSRDoWork(object sender, DoWorkEventArgs e) {
			try {
				Tuple<CSR, String> arguments = (Tuple<CSR, String>)e.Argument;
				CSRCollection.Instance.generateCSR(arguments.Item1, arguments.Item2);
				Logging.AppLogInformation(Properties.Resources.logCSRGenerated + arguments.Item1.Attributes.getDNString());
			} catch {
				MessageBox.Show(Properties.Resources.msgCSRGenerateFailedBody, Properties.Resources.msgCSRGenerateFailedTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			e.Result = true;
		}

		private void disconnectDoWork(object sender, DoWorkEventArgs e) {
			// The reason we're lumping all the cancel codes together here is that sequentially cancelling each operation on the UI thread was insanity-inducing.
			// This would freeze the UI, directing connectivity to eat 30-45 seconds before service got the shutdown request.
			CentralManagement.CancelAll();
			Update.CancelAll();
			ServiceComms.Disconnect();
			ServiceComms.DisconnectFromService();
			e.Result = true;
		}

		private void WaitWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			// Result is read only when Error is null, because reading it after a failed run
			// rethrows; the window closes whatever the outcome.
			if (e.Error == null && (Boolean)e.Result) {
				pbProgress.IsIndeterminate = false;
				pbProgress.Value = 100;
			}
			Close();
		}
		#endregion

		#region View Model
		private sealed class ViewModel : BuddyViewModel {
			private String window_title;
			private String wait_message;

			public String WindowTitle {
				get { return window_title; }
				set { setProperty(ref window_title, value, "WindowTitle"); }
			}

			public String WaitMessage {
				get { return wait_message; }
				set { setProperty(ref wait_message, value, "WaitMessage"); }
			}
		}
		#endregion
	}
}
