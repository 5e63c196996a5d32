/*
 * Manages certificates, trust anchors (root CA certificates) and CSRs in a WPF window that works
 * on the singleton collections in BuddyData.PKI. A private ViewModel copies each collection into
 * an ObservableCollection, tracks a selected item and an RTF details string for each, and serves
 * as the window's DataContext. Routed-command handlers carry out the user actions (import, renew,
 * clone, remove, export, password change and migration completion) by calling the singleton
 * collections, showing resource-string message boxes and logging the outcomes. After a change, the
 * affected view-model lists are reloaded, and each reload resets that list's selection to its
 * first item.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Collections.ObjectModel;

using Microsoft.Win32;

using BuddyData.PKI;

using BuddyOperation;

namespace BuddyUI
{
	/// <summary>
	/// Interaction logic for CertificateDetails.xaml
	/// </summary>
	public partial class CertificateDetails : Window
	{
		/// <summary>
		/// Allows the view to bind to and directly manipulate CA certificates
		/// </summary>
		private ViewModel view_model = new ViewModel();


        /// <summary>
        /// Defines the commands used for CSR actions - used
        /// in execCSRAction, called by the CSR and certificate commands
        /// </summary>
        public enum CmdParamCSRActions
		{
			/// <summary>
			/// NewCSR opens a blank editor. The Clone values open the editor in Edit mode over the
			/// selected CSR, certificate or chain certificate, and the Renew values open it in
			/// Renew mode over the selected certificate or chain certificate.
			/// </summary>
			NewCSR,
            CloneCSR,
            CloneCert,
			CloneChainCert,
            RenewCert,
            RenewChainCert
		}

		/// <summary>
		/// Allows for specific trust anchor events to run as commands that can be 
		/// called from our custom window buttons. 
		/// </summary>
		public static RoutedCommand CmdImportCertificate = new RoutedCommand();
		/// <summary>
		/// These are static fields, so every CertificateDetails window shares one instance of each
		/// command.
		/// </summary>
		public static RoutedCommand CmdImportRootCA = new RoutedCommand();
		public static RoutedCommand CmdRemoveCertificate = new RoutedCommand();
		public static RoutedCommand CmdRemoveChainCertificate = new RoutedCommand();
		public static RoutedCommand CmdRemoveCSR = new RoutedCommand();
		public static RoutedCommand CmdChangeCertificatePassword = new RoutedCommand();
		public static RoutedCommand CmdCompleteMigration = new RoutedCommand();
		public static RoutedCommand CmdRenewCloneCertificate = new RoutedCommand();
		public static RoutedCommand CmdRenewCloneChainCertificate = new RoutedCommand();
		public static RoutedCommand CmdCreateCSR = new RoutedCommand();
		public static RoutedCommand CmdCloneCSR = new RoutedCommand();
		public static RoutedCommand CmdExportCSR = new RoutedCommand();

		public CertificateDetails()
		{
			// The DataContext must be set after InitializeComponent so that the bindings created
			// from the markup resolve against view_model.
			InitializeComponent();
			this.DataContext = view_model;

		    // This sorts the list view's items by DisplayName; the underlying Certificates
		    // collection keeps the order in which it was loaded.
		    lvCertificates.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("DisplayName", System.ComponentModel.ListSortDirection.Ascending));
		}

		/// <summary>
		/// After performing an action that changes the state of the certificates
		/// on the appliance, the list must be reloaded - use this utility method
		/// to do that.
		/// </summary>
        private void refreshCertificateList(Certificate select)
        {
            // Each Load call clears its list, refills it from its singleton and selects the first
            // item. Any selection held before the call is therefore replaced, and the code below
            // restores it.
            view_model.LoadCertificateCollection();
            view_model.LoadTrustAnchorCollection();
            view_model.LoadCSRCollection();
            if (select != null)
			{	// Loop through and try to find the matching certificate in our list
				// Matches with ==, comparing each reloaded entry against the certificate passed
				// in. If nothing matches, the first certificate chosen by
				// LoadCertificateCollection stays selected, and that is the item scrolled into
				// view.
				foreach (BuddyCertificate c in view_model.Certificates) 
				{
					if (c == select)
				{
						view_model.SelectedCertificate = c;
						break;
					}
				}
				lvCertificates.ScrollIntoView(view_model.SelectedCertificate);
			}
        }

        /// <summary>
        /// Executes all functionality associated with the user importing a certificate. 
        /// This can either be a new certificate to a new profile, or a new certificate
        /// for an existing ModelState collection
        /// </summary>
        private void importCertificateDialog()
        {
            // Holds the already-imported certificate that the new one duplicates or renews, and is
            // later passed to replaceCertificate as the certificate to swap out.
            BuddyCertificate error_cert = null;

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "PKCS#12 Certificate (*.pfx, *.p12, *.pem,)|*.pfx;*.p12;*.pem*;";

            // The file is chosen only once. Re-prompting after a wrong password repeats the
            // do/while below with the same dlg.FileName.
            if (dlg.ShowDialog() == true)
            {
                // Set to true only by the CryptographicException handler. Every other outcome,
                // including cancelling the password dialog, ends the loop.
                bool password_incorrect;	// Special marker to allow the user to try again
                do
                {
                    password_incorrect = false;
                    // The Entry dialog supplies the password used to open the file. That same
                    // value is later passed to changePassword as the known old password.
                    PasswordDialog pwd_dlg = new PasswordDialog("Certificate Import", PasswordDialog.Types.Entry);
                    bool? res = BuddyUI.DialogHelper.ShowDialog(this, pwd_dlg);

                    if (res == true)
                    {
                        this.Cursor = Cursors.Wait;

                        try
                        {
                            bool new_cert = false;
                            bool existing_cert = false;
                            
                            BuddyCertificate new_centralised_cert = null;

                            // String.Equals is exact and case-sensitive, so only a lower-case .pem
                            // extension takes the CSR-matching path, and every other file is read
                            // by importCentralisedCertificate.
                            if(System.IO.Path.GetExtension(dlg.FileName).Equals(".pem"))
                            {
                                new_centralised_cert = CSRCollection.Instance.importCSRCertificate(dlg.FileName, pwd_dlg.NewPassword);
                            }
                            else
                            {
                                new_centralised_cert = CertificateCollection.Instance.importCentralisedCertificate(dlg.FileName, pwd_dlg.NewPassword, false);
                            }
                            
                            if (new_centralised_cert != null)
                            {
                                // At this point the certificate has been loaded; check whether it
                                // is already known or replaces an existing one
                                if (CertificateCollection.Instance.contains(new_centralised_cert, out error_cert))
                                {   //# The exact same certificate is already imported into the system
                                    existing_cert = true;
                                    MessageBox.Show(Properties.Resources.msgCertDuplicateBody + error_cert.DisplayName + ".",
                                        Properties.Resources.msgCertDuplicateTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                }
                                else // The certificate does not exactly match any of the imported certificates
                                {   // Check to see if it is a replacement for an existing certificate
                                    string cert_expiry;
                                    Certificate renewed_cert;
                                    // Expiry is checked before the renewal test. An expired file
                                    // therefore sets neither flag, even if it would renew a known
                                    // certificate, and it ends up in the removeEEFromChain branch.
                                    if (CertificateOperations.GetExpiryStatus(new_centralised_cert, out cert_expiry) == CertificateOperations.CertificateStatuses.Expired)
                                    {   //# The certificate has expired
                                        MessageBox.Show(Properties.Resources.msgCertExpiredBody, Properties.Resources.msgCertExpiredTitle,
                                            MessageBoxButton.OK, MessageBoxImage.Hand);
                                    }
                                    else if (CertificateCollection.Instance.isRenewedCertificate(new_centralised_cert, out renewed_cert))
                                    {   //# The certificate is  replacement for an existing one
                                        error_cert = (BuddyCertificate)renewed_cert;
                                        existing_cert = true;
                                        string renew_message = Properties.Resources.msgCertReplaceCertBody;
                                        renew_message += error_cert.DisplayName + ".";
										// The affected-profiles line is appended only when
										// ProfilesString is non-empty. For example, a certificate
										// used by no profile shows just the replacement sentence.
										string profile_string = error_cert.ProfilesString;
										if(!string.IsNullOrEmpty(profile_string))
                                            renew_message += "\r\n\r\n" + Properties.Resources.msgAffectedProfilesBody + " " + profile_string;
                                        MessageBox.Show(renew_message, Properties.Resources.msgCertReplaceCertTitle,
                                            MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    }
                                    else // It is an entirely new (and valid) certificate
                                    {
                                        new_cert = true;
                                    }
                                }
                            }

                            // The flags are tested in order: new_cert first, then existing_cert.
                            // When neither is set (expired, or nothing loaded), the certificate is
                            // not added, and it is passed to removeEEFromChain.
                            if (new_cert == true)
                            {   // Entirely new certificate
                                BuddyData.PKI.CertificateCollection.Instance.add(new_centralised_cert);
                                BuddyOperation.Logging.AppLogInformation(Properties.Resources.logCertificatePre + new_centralised_cert.SubjectInfo + Properties.Resources.logFileImportSuccess);

                                // Also change the password
                                changePassword(new_centralised_cert, pwd_dlg.NewPassword);
                            }
                            else if (existing_cert == true)
                            {   // Swapping an old certificate for a new one
                                replaceCertificate(new_centralised_cert, error_cert);
                                changePassword(new_centralised_cert, pwd_dlg.NewPassword);
                            }
                            else
                            {   //# Certificate should not be imported into the system
                                TrustAnchorCollection.Instance.removeEEFromChain(new_centralised_cert); 
                            }

                            // Rebuilds the lists and tries to select and scroll to the imported
                            // certificate.
                            refreshCertificateList(new_centralised_cert);
                        }
                        catch (System.Security.Cryptography.CryptographicException)
                        {   // Certificate decrypted unsuccessfully (probably incorrect password)
                            MessageBox.Show(Properties.Resources.msgCertPassBody,
                                Properties.Resources.msgCertPassTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                            password_incorrect = true;
                        }
                        catch (CertificateExpiredException)
                        {   // The certificate has expired
                            MessageBox.Show(Properties.Resources.msgCertExpiredBody,
                                Properties.Resources.msgCertExpiredTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                            // DO NOT allow the user to try again
                        }
                        catch (Org.BouncyCastle.Pkix.PkixCertPathBuilderException)
                        {   
                            MessageBox.Show(Properties.Resources.msgCertChainValidationFailed, 
                                Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                        catch (System.IO.InvalidDataException)
                        {   // The imported certificate was not created using IP-Grabuddy
                            MessageBox.Show(Properties.Resources.msgCertNoBuddyCert,
                                Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                        catch (NoMatchingCSRException)
                        {	//! CSR not found on buddy
                            MessageBox.Show(Properties.Resources.msgCSRNotFound, 
                                Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                        catch (CertificateAttributeException cae)
                        {	//! Certificate does not have the required attributes & enhanced keyuage OIDs
                            MessageBox.Show(Properties.Resources.msgRequiredCertAttributes + " " + cae.Message, 
                                Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                        catch (CertificateSubjectException)
                        {	//! Certificate subject is not valid
                            MessageBox.Show(Properties.Resources.msgCertSubjectError, 
                                Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                        catch (AlgSignTypeMismatch)
                        {   //! Algorithms do not match
                            MessageBox.Show(Properties.Resources.msgCertTypeMismatch, 
                                Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                        catch (Org.BouncyCastle.Pkcs.PkcsException)
                        {   //! .p12 archives which are PKCS not CMC
                            MessageBox.Show(Properties.Resources.msgCertPKCSError,
                                Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK,MessageBoxImage.Hand);
                        }
                        finally
                        {
                        // The finally block runs on success and on every caught error, so the
                        // three lists are reloaded whatever the outcome. Because
                        // refreshCertificateList is called with null here, selection returns to
                        // the first certificate.
                        refreshCertificateList(null);
                        }
                        // This line is outside the try/finally, so the cursor is reset only when
                        // the try block finishes or one of the listed exceptions is caught.
                        this.Cursor = Cursors.Arrow;
                    }
                }
                while (password_incorrect == true);
            }
        }

        /// <summary>
        /// Handle the funcationality to swap a certificate for a new one (once the new one
        /// has been added to the list). Leave the CSR information in place, update the
        /// certificate field, and then remove the old from the system
        /// </summary>
        private void replaceCertificate(BuddyCertificate new_cert, BuddyCertificate old_cert)
        {
			// A true result from replace is logged as a replacement of old_cert by new_cert. A
			// false result is logged as a plain import of new_cert.
			if (BuddyData.PKI.CertificateCollection.Instance.replace(new_cert, old_cert))
			{
                BuddyOperation.Logging.AppLogInformation(Properties.Resources.logCertificatePre + old_cert.SubjectInfo + Properties.Resources.logFileHBReplaced + new_cert.SubjectInfo);
			}
			else
			{	// Indicate success
                BuddyOperation.Logging.AppLogInformation(Properties.Resources.logCertificatePre + new_cert.SubjectInfo + Properties.Resources.logFileImportSuccess);
			}
		}

        /// <summary>
        /// Handle the actions for changing the password on any certificate. Not for root CA certificates
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="prev_password"></param>
		private void changePassword(Certificate cert, string prev_password)
        {
			bool repeat;		// If old password is incorrect allow user to keep retrying
			PasswordDialog.Types dialog_type;
			// With a known previous password (as after an import), the New dialog asks only for
			// the new password. With null or empty, the Change dialog also asks for the old one.
			if (String.IsNullOrEmpty(prev_password))
				dialog_type = PasswordDialog.Types.Change;
			else
				dialog_type = PasswordDialog.Types.New;
			try
			{
				do
				{
					repeat = false;
                    // The dialog is rebuilt on each retry. Cancelling it leaves repeat false and
                    // ends the loop without changing anything.
                    PasswordDialog dlg = new PasswordDialog("Change Password - "+cert.ToString(), dialog_type);
                    bool? res = BuddyUI.DialogHelper.ShowDialog(this, dlg);

                    if (res == true)
					{
						// In New mode prev_password keeps the caller's value on every retry. For
						// example, after an import each attempt reuses the file password.
						if (dialog_type == PasswordDialog.Types.Change)
							prev_password = dlg.OldPassword;
						// A false return shows the old-password error and loops again. An
						// exception instead stops all retries through the handlers below.
						if (!CertificateCollection.Instance.changePassword(prev_password, dlg.NewPassword, cert))
						{	//! Unable to change the password - most likely an incorrect old password
							MessageBox.Show(Properties.Resources.msgCertOldPwdErrorBody,                                
                                Properties.Resources.msgCertOldPwdErrorTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
							repeat = true;
						}
					}
				}
				while (repeat == true);
			}
			catch (ApplicationException e)
			{
				MessageBox.Show(e.Message, Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Hand);
			}
            catch (System.Security.Cryptography.CryptographicException)
            {	//! Certificate decrypted unsuccessfully (probably incorrect password)
                MessageBox.Show(Properties.Resources.msgCertPassBody, Properties.Resources.msgCertPassTitle,
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }
		}

        /// <summary>
        /// Handle the removal of a certificate from IP-RG
        /// </summary>
        /// <param name="cert"></param>
        private void removeCertificate(BuddyCertificate cert)
        {
            string msgBody = Properties.Resources.msgCertRemoveCertBody1;
			// The profiles that use the certificate are added to the confirmation text so the user
			// sees what the removal affects. The line is omitted when ProfilesString is empty.
			string profile_string = cert.ProfilesString;
			if(!string.IsNullOrEmpty(profile_string))
                msgBody += "\r\n\r\n" + Properties.Resources.msgAffectedProfilesBody + " " + profile_string;
			if (MessageBox.Show(msgBody, Properties.Resources.msgCertRemoveCertTitle, 
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				if (BuddyData.PKI.CertificateCollection.Instance.remove(cert))
				{
                    BuddyOperation.Logging.AppLogInformation(Properties.Resources.logCertificatePre + cert.SubjectInfo + Properties.Resources.logFileHBRemoved);
				}
				else
				{
                    MessageBox.Show(Properties.Resources.msgCertRemoveFailed, Properties.Resources.msgCertRemoveCertTitle,
                        MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
			// Runs whether the user confirmed or not, so the lists are rebuilt and selection
			// returns to the first certificate either way.
			refreshCertificateList(null);
		}

        /// <summary>
        /// Handle the removal of a root CA certificate from IP-RG
        /// </summary>
        /// <param name="cert"></param>
        private void removeTrustAnchor(Certificate cert)
        {
			if (MessageBox.Show(Properties.Resources.msgCertRemoveTrustAnchorBody,
                Properties.Resources.msgTrustAnchorRemoveTrustAnchorTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				// Only trust anchors are reloaded afterwards; the certificate and CSR lists are
				// left as they are.
				if (TrustAnchorCollection.Instance.remove(cert))
				{
                    // This logs the view model's selected chain certificate, which is the same
                    // object as cert when removal comes from execRemoveChainCertificate.
                    BuddyOperation.Logging.AppLogInformation(Properties.Resources.logTrustAnchorPre + view_model.SelectedChainCertificate.SubjectInfo + Properties.Resources.logFileHBRemoved);
				}
				else
				{
                    MessageBox.Show(Properties.Resources.msgCertRemoveFailed, Properties.Resources.msgTrustAnchorRemoveTrustAnchorTitle,
                        MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
            view_model.LoadTrustAnchorCollection();
        }


        #region Command Functionality
        private void execImportCertificate(object sender, ExecutedRoutedEventArgs e)
        {
            importCertificateDialog();
        }
        private void canexecImportCertificate(object sender, CanExecuteRoutedEventArgs e)
        {
            // Importing requires at least one loaded trust anchor, the same gate that applies to
            // creating, cloning and renewing below.
            e.CanExecute = (view_model.CertificateChains.Count > 0);
        }

        private void execImportRootCA(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "PEM Certificate (*, .pem)|*.pem;";
            if (dlg.ShowDialog() == true)
            {
                Certificate new_cert;
                // importTrustAnchor reports its outcome as an integer code. Only codes 0, 3 and 4
                // reload the trust anchor list; codes 1, 2 and any unknown code leave it
                // unchanged.
                int result = TrustAnchorCollection.Instance.importTrustAnchor(dlg.FileName, out new_cert);
                switch (result)
                {
                    case 0: //! Success
                        BuddyOperation.Logging.AppLogInformation(Properties.Resources.logTrustAnchorPre + new_cert.DisplayName + Properties.Resources.logFileImportSuccess);
                        view_model.LoadTrustAnchorCollection();
                        break;
                    case 1: //! Proposed root CA certificate already imported
                        MessageBox.Show(Properties.Resources.msgCertAlreadyImportedBody,
                            Properties.Resources.msgCertDuplicateTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        break;
                    case 2: //! Proposed root CA certificate has expired
                        MessageBox.Show(Properties.Resources.msgCertExpiredBody,
                            Properties.Resources.msgCertExpiredTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                        break;
                    case 3: //! Proposed root CA has replaced an old certificate
                        // The body text is built from the trust-anchor log prefix, the new
                        // certificate's name and the replace message.
                        MessageBox.Show(Properties.Resources.logTrustAnchorPre + new_cert.DisplayName + Properties.Resources.msgTrustAnchorReplaceBody,
                            Properties.Resources.msgCertReplaceCertTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        view_model.LoadTrustAnchorCollection();
                        break;
                    case 4: //! An error occurred during root CA import
                        MessageBox.Show(Properties.Resources.msgTrustAnchorReplaceErrorBody, Properties.Resources.msgTrustAnchorTitleError,
                            MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        view_model.LoadTrustAnchorCollection();
                        break;
                    default:
                        MessageBox.Show(Properties.Resources.msgTrustAnchorUnknownErrorBody, Properties.Resources.msgTrustAnchorTitleError,
                            MessageBoxButton.OK, MessageBoxImage.Hand);
                        break;
                }
            }
        }
        /// <summary>
        /// Root CA import is always allowed, so with no trust anchors loaded this is the only
        /// import available.
        /// </summary>
        private void canexecImportRootCA(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void execRemoveCertificate(object sender, ExecutedRoutedEventArgs e)
        {
            removeCertificate(view_model.SelectedCertificate);
        }
        private void canexecRemoveCertificate(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (view_model.SelectedCertificate != null);
        }

        private void execRemoveChainCertificate(object sender, ExecutedRoutedEventArgs e)
        {
            // GetType() must equal BuddyCertificate exactly, so a subclass of it is not treated as
            // one here. Such an item is removed as a trust anchor instead, and only if it has an
            // empty, non-null Children list.
            if (view_model.SelectedChainCertificate != null && view_model.SelectedChainCertificate.GetType() == typeof(BuddyCertificate))
            {
                removeCertificate((BuddyCertificate)view_model.SelectedChainCertificate);
            }
            else
            {
                if (view_model.SelectedChainCertificate != null && view_model.SelectedChainCertificate.Children != null && view_model.SelectedChainCertificate.Children.Count < 1)
                {
                    removeTrustAnchor(view_model.SelectedChainCertificate);
                }
            }
        }
        private void canexecRemoveChainCertificate(object sender, CanExecuteRoutedEventArgs e)
        {
            // && binds tighter than ||, so this reads as: selected is non-null and either has a
            // non-null empty Children list or is exactly a BuddyCertificate. For example, a trust
            // anchor with two children is disabled, while a BuddyCertificate is enabled whatever
            // its children. This matches the two branches in execRemoveChainCertificate.
            e.CanExecute = (view_model.SelectedChainCertificate != null && (view_model.SelectedChainCertificate.Children != null && view_model.SelectedChainCertificate.Children.Count < 1 || (view_model.SelectedChainCertificate.GetType() == typeof(BuddyCertificate))));
        }

        private void execRemoveCSR(object sender, ExecutedRoutedEventArgs e)
        {
			if (MessageBox.Show(Properties.Resources.msgCertRemoveCSRBody,
                Properties.Resources.msgCSRRemoveCSRTitle, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
			{
				// The log line reads SelectedCSR after the removal, which works because the view
				// model's selection is not cleared until LoadCSRCollection below.
				if (BuddyData.PKI.CSRCollection.Instance.remove(view_model.SelectedCSR))
				{
                    BuddyOperation.Logging.AppLogInformation(Properties.Resources.logCSRPre + view_model.SelectedCSR.Attributes.getDNString() + Properties.Resources.logFileHBRemoved);
				}
			}
            // Reloads the CSRs whether or not the user confirmed, which selects the first CSR
            // again.
            view_model.LoadCSRCollection();
        }
        private void canexecCSRSelected(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (view_model.SelectedCSR != null);
        }

        private void execChangeCertificatePassword(object sender, ExecutedRoutedEventArgs e)
        {
            // Passing null makes changePassword show the Change dialog, which asks for the current
            // password.
            changePassword(view_model.SelectedCertificate, null);
        }
        private void canexecCertificateSelected(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (view_model.SelectedCertificate != null);
        }

        private void execCompleteMigration(object sender, ExecutedRoutedEventArgs e)
        {
            // The loop only repeats when a decryption, PKCS or attribute error is caught.
            // Cancelling the dialog, a false result and a successful result all end it.
            bool repeat = true;
            do
            {
                PasswordDialog dlg = new PasswordDialog(Properties.Resources.msgRootCATitleExtract, PasswordDialog.Types.Entry);
                bool? res = BuddyUI.DialogHelper.ShowDialog(this, dlg);

                if (res == true)
                {
                    try
                    {
                        bool success;
                        // The return value tells whether migration completed, and the out flag
                        // tells whether the subject key ID was found. A true return with success
                        // false still refreshes, but a warning is logged.
                        if (BuddyData.PKI.CertificateCollection.Instance.completeCertificateMigration(view_model.SelectedCertificate, dlg.NewPassword, out success))
                        {
                            if (!success)
                            {
                                BuddyOperation.Logging.AppLogWarning("Unable to determine migrated certificate's subject key ID (" + view_model.SelectedCertificate.DisplayName + ")");
                            }
                            // The migrated certificate is passed to refreshCertificateList so it
                            // is selected again after the reload.
                            refreshCertificateList(view_model.SelectedCertificate);
                        }
                        else
                        {
                            MessageBox.Show(Properties.Resources.msgRootCABodyExtractError, Properties.Resources.msgRootCATitleExtract,
                                MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                        repeat = false;
                    }
                    catch (Exception exp) when (exp is System.Security.Cryptography.CryptographicException || exp is Org.BouncyCastle.Pkcs.PkcsException)
                    {	//! Certificate decrypted unsuccessfully (probably incorrect password)
                        MessageBox.Show(Properties.Resources.msgCertPKCSError, Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    catch (CertificateAttributeException cae)
                    {	//! Required attributes not found in the certificate
                        MessageBox.Show(Properties.Resources.msgRequiredCertAttributes + " " + cae.Message, Properties.Resources.msgCertificateTitleError, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
                else
                {
                    repeat = false;
                }
            } while (repeat == true);
        }
        private void canexecCompleteMigration(object sender, CanExecuteRoutedEventArgs e)
        {
            // Migration completion is offered only for a selected certificate that is flagged
            // Migrated, has no Issuer set and has a status other than NotApplicable.
            e.CanExecute = (view_model.SelectedCertificate != null
                && view_model.SelectedCertificate.Migrated == true
                && view_model.SelectedCertificate.Issuer == null
                && view_model.SelectedCertificate.Status != CertificateOperations.CertificateStatuses.NotApplicable);
        }

        private void execCSRAction(object sender, ExecutedRoutedEventArgs e)
        {
            // The command parameter must be a CmdParamCSRActions value, because the cast throws
            // for any other type. This one handler serves the create, clone and renew commands.
            CmdParamCSRActions cmdparam = ((CmdParamCSRActions)e.Parameter);
            // Switches to the last tab before the editor opens.
            tcCerts.SelectedIndex = tcCerts.Items.Count - 1;
			CSREditor dlg = null;
			switch (cmdparam)
			{
				// Each case picks the editor mode and its source item from the current selection.
				// For a value not listed, dlg stays null and nothing is shown.
				case CmdParamCSRActions.NewCSR:	// New CSR with special subject alt name options
					dlg = new CSREditor(CSREditor.Types.New);
					break;
				case CmdParamCSRActions.CloneCSR:	// CSR with ability to loose subject alt names
					dlg = new CSREditor(CSREditor.Types.Edit, view_model.SelectedCSR);
					break;
                case CmdParamCSRActions.CloneCert:	// CSR with ability to loose subject alt names
                    dlg = new CSREditor(CSREditor.Types.Edit, view_model.SelectedCertificate);
                    break;
				case CmdParamCSRActions.RenewCert:
					dlg = new CSREditor(CSREditor.Types.Renew, view_model.SelectedCertificate);
					break;
				case CmdParamCSRActions.CloneChainCert:	// CSR with ability to loose subject alt names
					dlg = new CSREditor(CSREditor.Types.Edit, view_model.SelectedChainCertificate);
					break;
				case CmdParamCSRActions.RenewChainCert:
					dlg = new CSREditor(CSREditor.Types.Renew, view_model.SelectedChainCertificate);
					break;
			}
			if (dlg != null)
			{
                bool? res = BuddyUI.DialogHelper.ShowDialog(this, dlg);

                if (res == true)
				{
					// Called from the UI thread, so Invoke runs the reload straight away. The CSR
					// list is reloaded only when the editor returns true.
					this.Dispatcher.Invoke(() =>
						{
							view_model.LoadCSRCollection();
						}
					);
				}
			}
        }
		private void canexecRenewCloneCertificate(object sender, CanExecuteRoutedEventArgs e)
        {
			// Renew and clone require a loaded trust anchor and a selected certificate that is not
			// a CA with status OK, Warn or Expired. Any other status, such as NotApplicable,
			// disables them.
			e.CanExecute = view_model.CertificateChains.Count > 0 
                && view_model.SelectedCertificate != null
                && view_model.SelectedCertificate.isCA == false
                && (view_model.SelectedCertificate.Status == CertificateOperations.CertificateStatuses.OK
                    || view_model.SelectedCertificate.Status == CertificateOperations.CertificateStatuses.Expired
                    || view_model.SelectedCertificate.Status == CertificateOperations.CertificateStatuses.Warn);
        }
		private void canexecRenewCloneChainCertificate(object sender, CanExecuteRoutedEventArgs e)
        {
			// Applies the same rule as canexecRenewCloneCertificate, but to the item selected in
			// the chain tree.
			e.CanExecute = view_model.CertificateChains.Count > 0 
                && view_model.SelectedChainCertificate != null 
                && view_model.SelectedChainCertificate.isCA == false
                && (view_model.SelectedChainCertificate.Status == CertificateOperations.CertificateStatuses.OK
                    || view_model.SelectedChainCertificate.Status == CertificateOperations.CertificateStatuses.Expired
                    || view_model.SelectedChainCertificate.Status == CertificateOperations.CertificateStatuses.Warn);
        }
		private void canexecCloneCSR(object sender, CanExecuteRoutedEventArgs e)
        {
			e.CanExecute = (view_model.CertificateChains.Count > 0) && (view_model.SelectedCSR != null);
        }
        private void canexecCreateCSR(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (view_model.CertificateChains.Count > 0);
        }

        private void execExportCSR(object sender, ExecutedRoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            // The suggested save name is the CSR's Filename without an extension. The source
            // passed to exportCSR is that Filename with .csr appended.
            dlg.FileName = view_model.SelectedCSR.Filename; 
            dlg.DefaultExt = ".csr"; 
            dlg.Filter = "PEM CSR (*, .csr)|*.csr;"; 

            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                if (BuddyData.PKI.CSRCollection.Instance.exportCSR(view_model.SelectedCSR.Filename + ".csr", dlg.FileName))
                {
                    MessageBox.Show(Properties.Resources.msgCSRExportSuccessBody,
                        Properties.Resources.msgCSRExportTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.msgCSRExportFailedBody, Properties.Resources.msgCSRExportTitle,
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
        private void canexecExportCSR(object sender, CanExecuteRoutedEventArgs e)
        {
            // The Count test is redundant with the null test, because a selected CSR implies a
            // non-empty list. Both must hold to enable export.
            e.CanExecute = (view_model.CSRs.Count > 0) && (view_model.SelectedCSR != null);
        }
        #endregion //# Command Execution Functionality


        /// <summary>
        /// Handle when a user changes items in the chain list
        /// </summary>
        private void OnSelectedPKIChainElementChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
			// NewValue is cast directly, so every node in the chain tree must be a Certificate; a
			// null value clears the selection and the details text.
			view_model.SelectedChainCertificate = (Certificate)e.NewValue;            
        }


        /// <summary>
        /// Make sure the client gets access to the buddy class, without
        /// forcing the class to be static
        /// </summary>
        private sealed class ViewModel : BuddyViewModel
        {
            /// <summary>
            /// Create a container to hold the certificte relationships
            /// </summary>
            private string certificate_information = "";
            public ObservableCollection<BuddyCertificate> Certificates { get; set; } = new ObservableCollection<BuddyCertificate>();
            public BuddyCertificate SelectedCertificate
            {
                get { return selected_certificate; }
                set
                {
                    // Notification for the new selection is raised before CertificateInformation
                    // is recomputed, so bindings see the selection change and then the text
                    // change.
                    setProperty<BuddyCertificate>(ref selected_certificate, value, "SelectedCertificate");
                    if (value != null)
                    {
                        try
                        {
                            // A FormatException from the RTF builder is replaced with a fixed
                            // message. Any other exception propagates to the code that set the
                            // selection.
                            CertificateInformation = BuddyData.PKI.CertificateCollection.Instance.printGeneralInfoRtf(this.selected_certificate);
                        }
                        catch (FormatException)
                        {
                            CertificateInformation = "Unable to display the associated Profiles, Systems and Algorithms for the cetificate.";
                        }
                    }
                    else
                        CertificateInformation = "";
                }
            }
            private BuddyCertificate selected_certificate;
            public string CertificateInformation
            {
                get { return certificate_information; }
                set { setProperty<string>(ref certificate_information, value, "CertificateInformation"); }
            }

            /// <summary>
            /// Create a container for our CSRs
            /// </summary>
            private string csr_information = "";
            public ObservableCollection<CSR> CSRs { get; set; } = new ObservableCollection<CSR>();
            public CSR SelectedCSR
            {
                get { return selected_csr; }
                set
                {
                    setProperty<CSR>(ref selected_csr, value, "SelectedCSR");
                    if (value != null)
                    {
                        try
                        {
                            CSRInformation = BuddyData.PKI.CSRCollection.Instance.printInfoRtf(this.selected_csr);
                        }
                        catch (FormatException)
                        {
                            CSRInformation = "Unable to display CSR attribute information.";
                        }
                    }
                    else
                        CSRInformation = "";
                }
            }
            private CSR selected_csr;
            public string CSRInformation
            {
                get { return csr_information; }
                set { setProperty<string>(ref csr_information, value, "CSRInformation"); }
            }

            /// <summary>
            /// Create a container for the root CA certificates
            /// </summary>
			private string trustanchor_information = "";
			/// <summary>
			/// Its Count gates the import, create, clone and renew commands. An empty trust anchor
			/// list therefore leaves only root CA import available.
			/// </summary>
			public ObservableCollection<Certificate> CertificateChains { get; set; } = new ObservableCollection<Certificate>();
            //used to override the binding to the certificate children and pass along trustanchor actions as well
            public Certificate SelectedChainCertificate
            {
                get { return selected_chainCertificate; }
                set
                {
                    setProperty<Certificate>(ref selected_chainCertificate, value, "SelectedChainCertificate");
                    if (value != null)
                    {
                        try
                        {
                            ChainCertificateInformation = BuddyData.PKI.TrustAnchorCollection.Instance.printInfoRtf(this.selected_chainCertificate);
                        }
                        catch (FormatException)
                        {
                            ChainCertificateInformation = "Unable to display certificate attribute information.";
                        }
                    }
                    else
                        ChainCertificateInformation = "";
                }
            }
            private Certificate selected_chainCertificate;
			public string ChainCertificateInformation
			{
				get { return trustanchor_information; }
				set { setProperty<string>(ref trustanchor_information, value, "ChainCertificateInformation"); }
			}

			public ViewModel()
			{
				// Trust anchors are loaded first, before the certificate and CSR lists.
				LoadTrustAnchorCollection();
				LoadCertificateCollection();
				LoadCSRCollection();
			}
            /// <summary>
            /// Gets the latest list of root CA certificates and updates our container
            /// </summary>
			public void LoadTrustAnchorCollection()
			{
				// Clearing the selection first also empties ChainCertificateInformation before the
				// list is rebuilt.
				SelectedChainCertificate = null;
				CertificateChains.Clear();
				foreach (Certificate c in BuddyData.PKI.TrustAnchorCollection.Instance)
				{
					CertificateChains.Add(c);
				}
				// With at least one trust anchor the first is selected; with none the selection
				// stays null.
				if (CertificateChains.Count > 0) SelectedChainCertificate = CertificateChains[0];
			}
            /// <summary>
            /// Gets the latest list of CSRs and updates our container
            /// </summary>
			public void LoadCSRCollection()
            {
                // Follows the same clear, refill and select-first steps as
                // LoadTrustAnchorCollection, applied to CSRs.
                SelectedCSR = null;
                CSRs.Clear();
                foreach (CSR c in BuddyData.PKI.CSRCollection.Instance)
                {
                    CSRs.Add(c);
                }
                if (CSRs.Count > 0) SelectedCSR = CSRs[0];
            }
            /// <summary>
            /// Gets the latest list of certificates and updates our container
            /// </summary>
			public void LoadCertificateCollection()
            {
                // Follows the same clear, refill and select-first steps, applied to certificates;
                // refreshCertificateList relies on this reset before it restores a specific
                // selection.
                SelectedCertificate = null;
                Certificates.Clear();
                foreach (BuddyCertificate c in BuddyData.PKI.CertificateCollection.Instance)
                {
                    Certificates.Add(c);
                }
                if (Certificates.Count > 0) SelectedCertificate = Certificates[0];
            }
        }
    }
}
