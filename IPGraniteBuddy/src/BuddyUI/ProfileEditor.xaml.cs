/*
 * Dialog for creating, editing or cloning a connection profile. A private ViewModel loads the
 * token's profile, its ordered connections and the usable certificates, and the command handlers
 * edit that state in place, reordering rows by moving them in the list and swapping their Priority
 * values. On Ok the profile's devices are rebuilt from the rows, the profile is attached to the
 * chosen certificate, detached from the old one when an edit changes certificate, and the
 * collection is saved as JSON. Cancel on an edit reloads the original certificate, because the
 * view model writes straight into the token's Profile object.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using BuddyData;
using BuddyData.PKI;

namespace BuddyUI {
	/// <summary>
	/// Interaction logic for ProfileEditor.xaml
	/// </summary>
	public partial class ProfileEditor : Window {

		private readonly ViewModel view_model;
		private readonly Types instance_type;
		/// <summary>
		/// Kept so Ok can tell whether an edit moved the profile to another certificate, and so
		/// Cancel can reload the certificate it came from.
		/// </summary>
		private readonly ConnectionToken original_token;

		/// <summary>
		/// The profile being edited, read by the caller after the dialog closes; for Edit it is the
		/// same object the token carried.
		/// </summary>
		public Profile SelectedProfile { get { return view_model.SelectedProfile; } }

		/// <summary>
		/// The view model exists before InitializeComponent and becomes the DataContext right after
		/// it; its default title "New Profile" stays for Types.New.
		/// </summary>
		public ProfileEditor(Types type, ConnectionToken token) {
			view_model = new ViewModel(token);
			InitializeComponent();
			DataContext = view_model;
			original_token = token;
			instance_type = type;
			switch (type) {
				case Types.Edit:
					view_model.WindowTitle = "Edit Profile";
					break;
				case Types.Clone:
					view_model.WindowTitle = "Clone Profile";
					break;
			}
		}

		/// <summary>
		/// Moves one row and swaps the Priority values of the two rows, so priority order follows
		/// list order. Example: A(priority 1), B(priority 2), moveConnection(1,0) gives A priority
		/// 2, B priority 1 and the list B, A. Out-of-range indices return false with no change;
		/// callers ignore the result and only move by one row.
		/// </summary>
		private bool moveConnection(int from, int to) {
			if (from<0 || to<0 || from>=view_model.Connections.Count || to>=view_model.Connections.Count) return false;
			if (from==to) return true;	// No can do.
			Connection temp = view_model.Connections[from];
			int temp_pri = view_model.Connections[from].Priority;
			view_model.Connections[from].Priority = view_model.Connections[to].Priority;
			view_model.Connections[to].Priority = temp_pri;
			view_model.Connections.RemoveAt(from);
			view_model.Connections.Insert(to, temp);
			return true;
		}

		#region Button handling code
		/// <summary>
		/// The token is built only to compare with every stored token: one that is not Equal to it
		/// but prints the same text counts as a duplicate name, and the dialog stays open after the
		/// warning.
		/// </summary>
		private void execOk(object sender, ExecutedRoutedEventArgs e) {
			ConnectionToken new_token = new ConnectionToken();
			new_token.Profile = view_model.SelectedProfile;
			new_token.Certificate = view_model.SelectedCertificate;
			new_token.System = IPGSystemCollection.Instance.getSystem(String.Empty);
			// check for profiles with the same name
			var all_tokens = IPGSystemCollection.Instance.getConnectionTokens(String.Empty);
			foreach (ConnectionToken ct in all_tokens)	// assuming there will only be 1 system block
			{
				if (!ct.Equals(new_token) && ct.ToString().Equals(new_token.ToString()))
				{
					MessageBox.Show(Properties.Resources.msgProfileNameDuplicate, Properties.Resources.msgProfileNameDupTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
					return;
				}
			}
			// All edited rows go into one fresh Device named Unknown, replacing the profile's
			// previous devices, in the grid's current order.
			view_model.SelectedProfile.Devices.Clear();
			view_model.SelectedProfile.Devices.Add(new Device("Unknown"));
			foreach (Connection c in view_model.Connections)
				view_model.SelectedProfile.Devices[0].Connections.Add(c);
			view_model.SelectedProfile.LastUpdateUTC = DateTime.UtcNow;
			// New and Clone only attach the profile to the chosen certificate; Edit attaches it
			// too and, when the certificate changed, removes it from the original one and deletes
			// the connection log whose filename that removal reports.
			switch (instance_type) {
				case Types.New:
				case Types.Clone:
					CertificateCollection.Instance.addProfileToCert(view_model.SelectedCertificate, view_model.SelectedProfile);
					CertificateCollection.Instance.saveToJSON();
					break;
				case Types.Edit:
					// See if we need to move the profile...
					CertificateCollection.Instance.addProfileToCert(view_model.SelectedCertificate, view_model.SelectedProfile);
					if (!view_model.SelectedCertificate.Equals(original_token.Certificate)) {
						String old_filename;
						CertificateCollection.Instance.removeProfileFromCert(original_token.Certificate, view_model.SelectedProfile, out old_filename);
						CertificateCollection.Instance.RemoveConnectionLog(old_filename);
					}
					CertificateCollection.Instance.saveToJSON();
					break;
			}
			this.DialogResult = true;
		}

		/// <summary>
		/// Ok is enabled only when the name has at least 3 characters, a certificate is chosen, at
		/// least one connection exists and every connection reports ValidityFlags.Ok.
		/// </summary>
		private void canexecOk(object sender, CanExecuteRoutedEventArgs e) {
			bool can_exec = true;
			if (view_model.Name.Length<3) can_exec=false;
			if (view_model.SelectedCertificate==null) can_exec=false;
			if (view_model.Connections.Count==0) can_exec=false;
			else foreach (Connection c in view_model.Connections) if (c.ValidityFlag !=Connection.ValidityFlags.Ok) can_exec=false;
			e.CanExecute = can_exec;
		}

		/// <summary>
		/// Only Edit reloads its certificate, since the bound setters already wrote changes into
		/// the shared profile; New and Clone just close with false.
		/// </summary>
		private void execCancel(object sender, ExecutedRoutedEventArgs e) {
			switch (instance_type) {
				case Types.Edit:
					CertificateCollection.Instance.reloadCertificate(original_token.Certificate);
					break;
			}
			this.DialogResult = false;
		}

		private void canexecCancel(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = true;
		}

		private void execAddConnection(object sender, ExecutedRoutedEventArgs e) {
			view_model.Connections.Add(new Connection());
		}

		private void canexecAddConnection(object sender, CanExecuteRoutedEventArgs e) {
			// Adding, removing and moving rows all depend on LocalProfile, which starts true.
			e.CanExecute = view_model.LocalProfile;
		}

		private void execRemoveConnection(object sender, ExecutedRoutedEventArgs e) {
			view_model.Connections.Remove(view_model.SelectedConnection);
		}

		private void canexecRemoveConnection(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = view_model.LocalProfile && view_model.SelectedConnection!=null;
		}

		//I dont know how to move things up in the datagrid sorry
		private void execUpConnection(object sender, ExecutedRoutedEventArgs e) {
			// The index is saved first because the row is removed and reinserted; the moved
			// connection, now one row higher, is then selected again. Example: index 2 moves to 1
			// and Items[1] becomes the selection.
			int start_pos = gridConnections.SelectedIndex;
			moveConnection(gridConnections.SelectedIndex,gridConnections.SelectedIndex-1);
			view_model.SelectedConnection=(Connection)gridConnections.Items[start_pos-1];
		}

		private void canexecUpConnection(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = view_model.LocalProfile && view_model.SelectedConnection!=null && gridConnections.SelectedIndex>0;
		}

		//I dont know how to move things down in the datagrid sorry
		private void execDownConnection(object sender, ExecutedRoutedEventArgs e) {
			// Mirror of the up move; canexecDownConnection keeps start_pos+1 inside the list.
			int start_pos = gridConnections.SelectedIndex;
			moveConnection(gridConnections.SelectedIndex,gridConnections.SelectedIndex+1);
			view_model.SelectedConnection=(Connection)gridConnections.Items[start_pos+1];
		}

		private void canexecDownConnection(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = view_model.LocalProfile && view_model.SelectedConnection!=null && gridConnections.SelectedIndex<gridConnections.Items.Count-1;
		}

		#endregion

		#region Text Input restrictions
		private void tbNamePreviewTextInput(object sender, TextCompositionEventArgs e) {
			// Each piece of typed text must be exactly one letter, digit or hyphen; anything else,
			// including multi-character input, is marked handled so it never reaches the box.
			Regex regex = new Regex("^[a-zA-Z0-9\\-]$");
			if (!regex.IsMatch(e.Text)) e.Handled=true;
		}
		#endregion

		#region Other Commands
		public static RoutedCommand CmdOk = new RoutedCommand();
		public static RoutedCommand CmdCancel = new RoutedCommand();
		public static RoutedCommand CmdAddConnection = new RoutedCommand();
		public static RoutedCommand CmdRemoveConnection = new RoutedCommand();
		public static RoutedCommand CmdUpConnection = new RoutedCommand();
		public static RoutedCommand CmdDownConnection = new RoutedCommand();
		#endregion

		#region View Model
		/// <summary>
		/// Name and Description read and write the profile directly and raise a change notice only
		/// when the value differs.
		/// </summary>
		private sealed class ViewModel : BuddyViewModel {
			public Profile SelectedProfile;
			private Connection selected_connection;
			private BuddyCertificate selected_certificate;
			private String window_title = "New Profile";
			private bool local_profile = true;
			private String certificate_information = "";

			public ObservableCollection<Connection> Connections { get; set; } = new ObservableCollection<Connection>();
			public ObservableCollection<BuddyCertificate> Certificates { get; set; } = new ObservableCollection<BuddyCertificate>();

			public String WindowTitle {
				get { return window_title; }
				set { setProperty(ref window_title, value, "WindowTitle"); }
			}

			public String Name {
				get { return SelectedProfile.Name; }
				set {
					if (!SelectedProfile.Name.Equals(value)) {
						SelectedProfile.Name = value;
						onPropertyChanged("Name");
					}
				}
			}

			public String Description {
				get { return SelectedProfile.Description; }
				set {
					if (!SelectedProfile.Description.Equals(value)) {
						SelectedProfile.Description = value;
						onPropertyChanged("Description");
					}
				}
			}

			public bool LocalProfile {
				get { return local_profile; }
				set { setProperty(ref local_profile, value, "LocalProfile"); }
			}

			public Connection SelectedConnection {
				get { return selected_connection; }
				set { setProperty(ref selected_connection, value, "SelectedConnection"); }
			}

			/// <summary>
			/// Each new certificate refreshes CertificateInformation with its RTF description; a
			/// FormatException while printing shows a fixed message, and null clears the text.
			/// </summary>
			public BuddyCertificate SelectedCertificate {
				get { return selected_certificate; }
				set {
					setProperty(ref selected_certificate, value, "SelectedCertificate");
					if (value!=null) {
						try {
							CertificateInformation = CertificateCollection.Instance.printInfoRtf(selected_certificate, false, false);
						} catch (FormatException) {
							CertificateInformation = "Unable to display the certificate attributes.";
						}
					} else {
						CertificateInformation = "";
					}
				}
			}

			public String CertificateInformation {
				get { return certificate_information; }
				set { setProperty(ref certificate_information, value, "CertificateInformation"); }
			}

			/// <summary>
			/// A missing token or profile starts a blank Profile. Certificates with status Missing
			/// or Expired are left out of the list. A certificate carried by the token is selected
			/// directly; otherwise one is preselected only when exactly one certificate is offered.
			/// </summary>
			public ViewModel(ConnectionToken token) {
				if (token==null || token.Profile==null) SelectedProfile = new Profile();
				else SelectedProfile = token.Profile;
				Connections.Clear();
				foreach (Connection c in SelectedProfile.getOrderedConnections())
					Connections.Add(c);
				// Only offer certificates that are present and still valid
				foreach (BuddyCertificate cert in CertificateCollection.Instance) {
					String status_message;
					switch (CertificateCollection.Instance.getStatus(cert, out status_message)) {
						case CertificateOperations.CertificateStatuses.Missing:
						case CertificateOperations.CertificateStatuses.Expired:
							break;
						default:
							Certificates.Add(cert);
							break;
					}
				}
				if (token!=null && token.Certificate!=null) {
					SelectedCertificate = token.Certificate;
					return;
				}
				if (Certificates.Count==1) SelectedCertificate = Certificates[0];
			}
		}
		#endregion

		#region Support structures
		//Editor Window Types
		public enum Types { New, Edit, Clone };
		#endregion
	}
}
