/*
 * Settings dialog that edits a copy of the application settings and writes them back in one call.
 * The private ViewModel reads each BuddySettings value once when the window is built, bound
 * controls change only that copy, and execOk passes all seven values to ApplyAppSettings before
 * closing with true; closing any other way leaves BuddySettings untouched by this code.
 * ProxyTypeConverter turns the single ProxyType value into one boolean per option and back.
 */
using System;
using System.Windows;
using System.Windows.Input;
using BuddyData;
using BuddyData.Helpers;

namespace BuddyUI {
	/// <summary>
	/// Interaction logic for Settings Window
	/// </summary>
	public partial class SettingsWindow : Window {
		private readonly ViewModel view_model = new ViewModel();

		public SettingsWindow() {
			InitializeComponent();
			DataContext = view_model;
		}

		#region Save Changes
		private void execOk(object sender, ExecutedRoutedEventArgs e) {
			BuddySettings.Instance.ApplyAppSettings(view_model.AutoDownload,view_model.AutoMinimise,view_model.DisconnectOnLock,view_model.ProxyType,view_model.ProxyAddress,view_model.ProxyPort,view_model.FastConnect);
			this.DialogResult = true;
		}

		/// <summary>
		/// Ok is blocked only for the two manual proxy types: the address must be non-blank and
		/// pass IsValidProxyAddress, or pass IsValidIP on its own; the port is not checked here.
		/// </summary>
		private void canexecOk(object sender, CanExecuteRoutedEventArgs e) {
			//Check that a Manual proxy address is valid
			if (view_model.ProxyType==BuddySettings.ProxyTypes.ManualHttp || view_model.ProxyType == BuddySettings.ProxyTypes.ManualSocks) {
				e.CanExecute = (!String.IsNullOrWhiteSpace(view_model.ProxyAddress) && Validators.IsValidProxyAddress(view_model.ProxyAddress)) || Validators.IsValidIP(view_model.ProxyAddress);
			} else {
				e.CanExecute = true;
			}
		}
		#endregion
		
		#region Other Commands
		public static RoutedCommand CmdOk = new RoutedCommand();
		#endregion

		#region View Model
		private sealed class ViewModel : BuddyViewModel {
			/// <summary>
			/// Field initializers snapshot the current settings when the dialog is constructed.
			/// </summary>
			private bool auto_download = BuddySettings.Instance.AutoDownload;
			private bool auto_minimise = BuddySettings.Instance.AutoMinimise;
			private bool fast_connect = BuddySettings.Instance.FastConnect;
			private bool disconnect_on_lock = BuddySettings.Instance.DisconnectOnLock;
			private BuddySettings.ProxyTypes proxy_type = BuddySettings.Instance.ProxyType;
			private String proxy_address = BuddySettings.Instance.ProxyAddress;
			private uint proxy_port = BuddySettings.Instance.ProxyPort;

			public bool AutoDownload {
				get { return auto_download; }
				set { setProperty(ref auto_download, value, "AutoDownload"); }
			}

			public bool AutoMinimise {
				get { return auto_minimise; }
				set { setProperty(ref auto_minimise, value, "AutoMinimise"); }
			}

			public bool FastConnect {
				get { return fast_connect; }
				set { setProperty(ref fast_connect, value, "FastConnect"); }
			}

			public bool DisconnectOnLock {
				get { return disconnect_on_lock; }
				set { setProperty(ref disconnect_on_lock, value, "DisconnectOnLock"); }
			}

			public BuddySettings.ProxyTypes ProxyType {
				get { return proxy_type; }
				set { setProperty(ref proxy_type, value, "ProxyType"); }
			}

			public String ProxyAddress {
				get { return proxy_address; }
				set { setProperty(ref proxy_address, value, "ProxyAddress"); }
			}

			public uint ProxyPort {
				get { return proxy_port; }
				set { setProperty(ref proxy_port, value, "ProxyPort"); }
			}
		}
		#endregion
	}

		public sealed class ProxyTypeConverter : BuddyValueConverter {

			/// <summary>
			/// Binding parameters; Manual stands for either manual proxy kind.
			/// </summary>
			public enum ProxyConvParams { NoProxy, System, Manual, ManualHttp, ManualSocks }

			/// <summary>
			/// Reports whether the value matches the option named by the parameter; Manual is true
			/// for ManualHttp or ManualSocks. Value and parameter are cast directly, so other types
			/// throw InvalidCastException.
			/// </summary>
			public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
				BuddySettings.ProxyTypes proxy_type = (BuddySettings.ProxyTypes)value;
				ProxyConvParams p = (ProxyConvParams)parameter;
				switch (p) {
					case ProxyConvParams.NoProxy:
						return (proxy_type == BuddySettings.ProxyTypes.NoProxy);
					case ProxyConvParams.System:
						return (proxy_type == BuddySettings.ProxyTypes.System);
					case ProxyConvParams.Manual:
						return (proxy_type == BuddySettings.ProxyTypes.ManualHttp || proxy_type == BuddySettings.ProxyTypes.ManualSocks);
					case ProxyConvParams.ManualHttp:
						return (proxy_type == BuddySettings.ProxyTypes.ManualHttp);
					case ProxyConvParams.ManualSocks:
						return (proxy_type == BuddySettings.ProxyTypes.ManualSocks);
				}	
				// A parameter outside the enum's named values falls through to false.
				return false;
			}

			/// <summary>
			/// Only a true value selects a proxy type; Manual maps to ManualHttp, so choosing
			/// Manual while ManualSocks was set yields ManualHttp. A false or non-boolean value
			/// returns NoProxy.
			/// </summary>
			public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
				if (value is Boolean && (Boolean)value==true) {
					ProxyConvParams p = (ProxyConvParams)parameter;
					switch (p) {
						case ProxyConvParams.NoProxy:
							return BuddySettings.ProxyTypes.NoProxy;
						case ProxyConvParams.System:
							return BuddySettings.ProxyTypes.System;
						case ProxyConvParams.Manual:
							return BuddySettings.ProxyTypes.ManualHttp;
						case ProxyConvParams.ManualHttp:
							return BuddySettings.ProxyTypes.ManualHttp;
						case ProxyConvParams.ManualSocks:
							return BuddySettings.ProxyTypes.ManualSocks;
					}
				}
				return BuddySettings.ProxyTypes.NoProxy;
			}
		}
	}
