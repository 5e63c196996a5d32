/*
 * A modal WPF dialog that collects a password in one of four modes chosen at construction. The
 * constructor sets which boxes show, the label and whether cancelling is allowed. The routed OK
 * command's CanExecute handler serves two purposes: it enables or disables OK, and it updates the
 * status icons beside each box. Enter in a box either moves focus to the next box or submits
 * through the same OK rules. The window refuses to close in a non-cancellable mode until OK has
 * been pressed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BuddyUI {
	/// <summary>
	/// Interaction logic for PasswordDialog.xaml
	/// </summary>
	public partial class PasswordDialog : Window {
		/// <summary>
		/// Read live from the password box on every access; the dialog keeps no copy of its own.
		/// </summary>
		public string NewPassword {
			get { return pbNewPassword.Password; }
		}

		public string OldPassword {
			get { return pbOldPassword.Password; }
		}

		private string ConfirmPassword {
			get { return pbConfirmPassword.Password; }
		}

		/// <summary>
		/// Fixed by the constructor; both canexecOk and execTextboxEnter branch on it.
		/// </summary>
		private readonly Types instance_type;

		public enum Types {
			Entry,
			New,
			NewCSR,
			Change
		}

		private readonly ViewModel view_model = new ViewModel();

		/// <summary>
		/// Entry mode shows only the new-password box, relabelled "Password:", centred on screen.
		/// New mode hides the old box and disables cancel, so the user must set a password. NewCSR
		/// is the same as New but cancellable. Change shows all three boxes, since Visibility
		/// defaults to Visible. Any other enum value throws.
		/// </summary>
		public PasswordDialog(string title, Types type) {
			InitializeComponent();
			DataContext = view_model;

			view_model.WindowTitle = title;
			instance_type = type;

			switch (type) {
				case Types.Entry:
					WindowStartupLocation = WindowStartupLocation.CenterScreen;
					view_model.OldPasswordVis = Visibility.Collapsed;
					view_model.ConfirmPasswordVis = Visibility.Collapsed;
					view_model.NewPasswordLabel = "Password:";
					pbNewPassword.Focus();
					break;
				case Types.New:
					view_model.OldPasswordVis = Visibility.Collapsed;
					view_model.CancelEnabled = false;
					pbNewPassword.Focus();
					break;
				case Types.NewCSR:
					view_model.OldPasswordVis = Visibility.Collapsed;
					view_model.CancelEnabled = true;
					pbNewPassword.Focus();
					break;
				case Types.Change:
					pbOldPassword.Focus();
					break;
				default:
					throw new System.ArgumentOutOfRangeException("Invalid \"type\".");
			}
		}

		/// <summary>
		/// Bound state for the XAML; the defaults are the label "New Password:", both info icons
		/// set to Info, and cancel enabled.
		/// </summary>
		private sealed class ViewModel : BuddyViewModel {
			private string new_password_label = "New Password:";
			private BuddyStatusIcon.Icons new_password_info = BuddyStatusIcon.Icons.Info;
			private BuddyStatusIcon.Icons confirm_password_info = BuddyStatusIcon.Icons.Info;
			private bool cancel_enabled = true;

			private string window_title;
			public string WindowTitle {
				get { return window_title; }
				set { setProperty(ref window_title, value); }
			}

			private Visibility old_password_vis;
			public Visibility OldPasswordVis {
				get { return old_password_vis; }
				set { setProperty(ref old_password_vis, value); }
			}

			public string NewPasswordLabel {
				get { return this.new_password_label; }
				set { setProperty(ref this.new_password_label, value); }
			}

			public BuddyStatusIcon.Icons NewPasswordInfo {
				get { return this.new_password_info; }
				set { setProperty(ref this.new_password_info, value); }
			}

			private Visibility confirm_password_vis;
			public Visibility ConfirmPasswordVis {
				get { return confirm_password_vis; }
				set { setProperty(ref confirm_password_vis, value); }
			}

			public BuddyStatusIcon.Icons ConfirmPasswordInfo {
				get { return this.confirm_password_info; }
				set { setProperty(ref this.confirm_password_info, value); }
			}

			public bool CancelEnabled {
				get { return this.cancel_enabled; }
				set { setProperty(ref this.cancel_enabled, value); }
			}
		}

		public static RoutedCommand CmdOk = new RoutedCommand();
		/// <summary>
		/// Set before DialogResult in execOk, because assigning DialogResult closes the window and
		/// windowClosing must already see it.
		/// </summary>
		private bool ok_pressed = false;

		/// <summary>
		/// When cancel is disabled, every close other than through OK, such as the title-bar
		/// button, is cancelled.
		/// </summary>
		private void windowClosing(object sender, CancelEventArgs e) {
			if ((!view_model.CancelEnabled) && (!ok_pressed)) {
				e.Cancel = true;
			}
		}

		private void windowLoaded(object sender, RoutedEventArgs e) {
			Activate();
		}

		private void execOk(object sender, ExecutedRoutedEventArgs e) {
			ok_pressed = true;
			DialogResult = true;
		}

		/// <summary>
		/// Called on each command requery, so it doubles as live validation. In Entry mode, any
		/// non-empty password enables OK and the icon is cleared. Otherwise the new password needs
		/// at least 8 characters and must equal the confirmation; the old password is never
		/// checked. For example, "abc" gives a new-password icon of Error. "abcdefgh" against
		/// "abcdefg" gives Ok and Error, and OK stays disabled.
		/// </summary>
		private void canexecOk(object sender, CanExecuteRoutedEventArgs e) {
			bool can_execute = false;

			switch (instance_type) {
				case Types.Entry:
					can_execute = (NewPassword.Length >= 1);
					view_model.NewPasswordInfo = BuddyStatusIcon.Icons.Empty;
					break;
				case Types.New:
				case Types.NewCSR:
				case Types.Change:
					can_execute = ((NewPassword.Length >= 8) && NewPassword.Equals(ConfirmPassword));

					if (NewPassword.Length == 0) {
						view_model.NewPasswordInfo = BuddyStatusIcon.Icons.Info;
					} else {
						view_model.NewPasswordInfo = (NewPassword.Length >= 8) ?
							(BuddyStatusIcon.Icons.Ok) :
							(BuddyStatusIcon.Icons.Error);
					}

					if (ConfirmPassword.Length == 0) {
						view_model.ConfirmPasswordInfo = BuddyStatusIcon.Icons.Info;
					} else {
						view_model.ConfirmPasswordInfo = (NewPassword.Equals(ConfirmPassword)) ?
							(BuddyStatusIcon.Icons.Ok) :
							(BuddyStatusIcon.Icons.Error);
					}
					break;
			}

			e.CanExecute = can_execute;
		}

		public enum CmdParamTextboxEnter {
			Old,
			New,
			Confirm
		}

		public static RoutedCommand CmdTextboxEnter = new RoutedCommand();

		/// <summary>
		/// The parameter must be a CmdParamTextboxEnter or the cast throws. Enter walks through the
		/// visible boxes in order. On the last box it submits only if CmdOk.CanExecute passes, so
		/// canexecOk's rules still apply.
		/// </summary>
		private void execTextboxEnter(object sender, ExecutedRoutedEventArgs e) {
			CmdParamTextboxEnter param = (CmdParamTextboxEnter)e.Parameter;

			switch (instance_type) {
				case Types.Entry:
					if (param == CmdParamTextboxEnter.New) {
						if (CmdOk.CanExecute(null, null)) {
							execOk(null, null);
						}
					}
					break;
				case Types.New:
				case Types.NewCSR:
					if (param == CmdParamTextboxEnter.New) {
						pbConfirmPassword.Focus();
					} else if (param == CmdParamTextboxEnter.Confirm) {
						if (CmdOk.CanExecute(null, null)) {
							execOk(null, null);
						}
					}
					break;
				case Types.Change:
					if (param == CmdParamTextboxEnter.Old) {
						pbNewPassword.Focus();
					} else if (param == CmdParamTextboxEnter.New) {
						pbConfirmPassword.Focus();
					} else if (param == CmdParamTextboxEnter.Confirm) {
						if (CmdOk.CanExecute(null, null)) {
							execOk(null, null);
						}
					}
					break;
			}
		}

		/// <summary>
		/// Always enabled; execTextboxEnter ignores parameters that don't fit the current mode.
		/// </summary>
		private void canexecTextboxEnter(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = true;
		}
	}
}
