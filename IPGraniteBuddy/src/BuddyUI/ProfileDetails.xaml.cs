/*
 * A WPF window that lists connection tokens from IPGSystemCollection and shows RTF details for the
 * selected one. It offers commands to create, clone, edit, connectivity-check and remove profiles.
 * Each change goes through a dialog or confirmation and then through refreshProfileList. That
 * method rebuilds the list and reselects the affected profile by equality. The CanExecute handlers
 * require a selected token with a profile, and they keep remote profiles from being edited or
 * removed.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

using BuddyData;
using BuddyData.PKI;
using BuddyOperation;

namespace BuddyUI {
	/// <summary>
	/// Interaction logic for ProfileDetails.xaml
	/// </summary>
	public partial class ProfileDetails : Window {
		/// <summary>
		/// The view model has already loaded the tokens, because field initializers run before this
		/// body. The given token then becomes the selection. The sort by Profile.Name is applied to
		/// the list view, not to the collection.
		/// </summary>
		public ProfileDetails(BuddyData.ConnectionToken selected_token) {
			InitializeComponent();
			DataContext = view_model;

			view_model.SelectedToken = selected_token;
			lvProfiles.Items.SortDescriptions.Add(new SortDescription("Profile.Name", ListSortDirection.Ascending));
		}

		private readonly ViewModel view_model = new ViewModel();

		private sealed class ViewModel : BuddyViewModel {
			public ViewModel() : base() {
				LoadConnectionTokens();
			}

			/// <summary>
			/// Refilled in place with Clear and Add rather than replaced, so the bound instance
			/// stays the same.
			/// </summary>
			public ObservableCollection<ConnectionToken> ConnectionTokens { get; set; }
				= new ObservableCollection<ConnectionToken>();

			private string token_information = "";
			public string TokenInformation {
				get { return this.token_information; }
				set { setProperty(ref token_information, value); }
			}

			private ConnectionToken selected_token = null;
			public ConnectionToken SelectedToken {
				get { return selected_token; }
				// TokenInformation is recomputed on every set; null yields an empty string.
				set {
					setProperty(ref selected_token, value);
					if (value != null) {
						TokenInformation = selected_token.printTokenInfoRtf();
					} else {
						TokenInformation = "";
					}
				}
			}

			/// <summary>
			/// Clears the selection first, so after a reload nothing is selected unless a caller
			/// picks a token.
			/// </summary>
			public void LoadConnectionTokens() {

				SelectedToken = null;
				ConnectionTokens.Clear();
				foreach (ConnectionToken token in IPGSystemCollection.Instance.getConnectionTokens()) {
					ConnectionTokens.Add(token);
				}
			}
		}

		public static RoutedCommand CmdNewProfile = new RoutedCommand();
		private void execNewProfile(object sender, ExecutedRoutedEventArgs e) {
			addProfile(ProfileEditor.Types.New, null);
		}

		private void canexecAlways(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = true;
		}

		public static RoutedCommand CmdCloneProfile = new RoutedCommand();
		private void execCloneProfile(object sender, ExecutedRoutedEventArgs e) {
			// The copy constructor duplicates the selected profile. The editor then opens in Clone
			// mode on the copy's token, so the original is left unchanged.
			BuddyData.Profile p = new Profile(view_model.SelectedToken.Profile);	// Clone
			addProfile(ProfileEditor.Types.Clone, p.getConnectionToken());			// and make new.
		}

		public static RoutedCommand CmdEditProfile = new RoutedCommand();
		private void execEditProfile(object sender, ExecutedRoutedEventArgs e) {
			if (view_model.SelectedToken.Profile != null) {
				ProfileEditor connection_profile_editor = new ProfileEditor(ProfileEditor.Types.Edit, view_model.SelectedToken);
				// Only a true result reloads the list and reselects the edited profile.
				if (DialogHelper.ShowDialog(this, connection_profile_editor) == true) {
					refreshProfileList(connection_profile_editor.SelectedProfile);
				}
			}
		}

		private void canexecProfileEdit(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = ((view_model.SelectedToken != null)
				&& (view_model.SelectedToken.Profile != null)
				&& (!view_model.SelectedToken.Profile.RemoteProfile));
		}

		public static RoutedCommand CmdCheckConnectivity = new RoutedCommand();
		private void execCheckConnectivity(object sender, ExecutedRoutedEventArgs e) {
			DialogHelper.ShowDialog(this, new ConnectionStatus(ConnectionStatus.Types.CheckConnectivity, view_model.SelectedToken.Profile));
		}

		private void canexecProfileSelected(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = ((view_model.SelectedToken != null) && (view_model.SelectedToken.Profile != null));
		}

		public static RoutedCommand CmdRemoveProfile = new RoutedCommand();
		/// <summary>
		/// After the user confirms, the removal is logged first. The profile is then removed from
		/// its certificate, which returns the connection log to drop. The log is removed, and the
		/// certificate collection is saved to JSON only after both removals. The list reloads with
		/// nothing selected.
		/// </summary>
		private void execRemoveProfile(object sender, ExecutedRoutedEventArgs e) {

			if (MessageBox.Show(Properties.Resources.msgProfileRemoveProfileBody,
						Properties.Resources.msgProfileRemoveProfileTitle,
						MessageBoxButton.YesNo,
						MessageBoxImage.Exclamation) == MessageBoxResult.Yes) {

				BuddyOperation.Logging.AppLogInformation(Properties.Resources.logProfilePre
					+ view_model.SelectedToken.ToString()
					+ Properties.Resources.logFileHBRemoved);

				string connection_log;
				CertificateCollection.Instance.
					removeProfileFromCert(view_model.SelectedToken.Certificate, view_model.SelectedToken.Profile, out connection_log);
				CertificateCollection.Instance.RemoveConnectionLog(connection_log);
				CertificateCollection.Instance.saveToJSON();

				refreshProfileList(null);
			}
		}

		/// <summary>
		/// Beyond a selection, the token must pass isUsable and its profile must not be remote.
		/// </summary>
		private void canexecRemoveProfile(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = ((view_model.SelectedToken != null)
				&& (view_model.SelectedToken.isUsable())
				&& (!view_model.SelectedToken.Profile.RemoteProfile));
		}

		/// <summary>
		/// Shared by New, with a null token, and Clone. A refresh and a log entry happen only when
		/// the editor returns true.
		/// </summary>
		private void addProfile(ProfileEditor.Types type, BuddyData.ConnectionToken token) {
			ProfileEditor connection_profile_editor = new ProfileEditor(type, token);
			if (DialogHelper.ShowDialog(this, connection_profile_editor) == true) {
				refreshProfileList(connection_profile_editor.SelectedProfile);
				Logging.AppLogInformation(Properties.Resources.logProfilePre + connection_profile_editor.SelectedProfile.ToString() +
					Properties.Resources.logFileHBAdded);
			}
		}

		/// <summary>
		/// With null, the list is only reloaded. Otherwise the first token whose Profile equals
		/// select is chosen and scrolled into view. If none matches, the selection stays null from
		/// the reload and there is no scroll.
		/// </summary>
		private void refreshProfileList(Profile select) {

			view_model.LoadConnectionTokens();
			if (select != null) {
				foreach (ConnectionToken token in view_model.ConnectionTokens) {
					if (token.Profile.Equals(select)) {
						view_model.SelectedToken = token;
						break;
					}
				}

				if (view_model.SelectedToken != null) {
					lvProfiles.ScrollIntoView(view_model.SelectedToken);
				}
			}
		}

		private void profileDoubleClick(object sender, MouseButtonEventArgs e) {
			// The null-conditional comparison is false when no token or profile exists, so only a
			// non-remote selected profile opens the editor.
			if ((MouseButtonState.Pressed == e.LeftButton)
				&& (view_model.SelectedToken?.Profile?.RemoteProfile == false)) {
				execEditProfile(null, null);
			}
		}
	}
}
