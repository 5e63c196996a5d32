/*
 * A WPF dialog that collects the subject name fields and the key and hash algorithms for a
 * certificate signing request. The request can be prefilled from a template, an existing CSR or an
 * existing certificate. Each constructor builds a ViewModel that loads the template and copies
 * matching values, then calls populateSubjectForm to lay out one grid row per field. On OK,
 * canSubmit checks every field, a password dialog runs, and a CSR built from the non-empty fields
 * is passed with that password to a waiting dialog. The file also holds converters that map an
 * algorithm or a validity flag to a visibility or border brush, and a connection throughput class
 * with unit-formatting helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Org.BouncyCastle.Asn1.X509;
using BuddyData.Algorithms;
using BuddyData.PKI;
using BuddyOperation;

namespace BuddyUI
{
    public partial class CSREditor : Window
    {
        private readonly ViewModel view_model;
        public enum Types { New, Renew, Edit };

        /// <summary>
        /// The type argument is not read here, so the title is always "New CSR" and the view model
        /// uses only the template values.
        /// </summary>
        public CSREditor(Types type)
        {
            view_model = new ViewModel();
            // populateSubjectForm must run after InitializeComponent, because gridDN is created by
            // it.
            InitializeComponent();
            DataContext = view_model;
            view_model.WindowTitle = "New CSR";
            populateSubjectForm();
        }
        public CSREditor(Types type, BuddyData.PKI.CSR cloned_csr)
        {
            view_model = new ViewModel(cloned_csr);
            InitializeComponent();
            DataContext = view_model;
            // Renew has no case here, so the title keeps the view model's initial value, "New
            // CSR".
            switch (type)
            {
                case Types.New:
                    view_model.WindowTitle = "New CSR";
                    break;
                case Types.Edit:
                    view_model.WindowTitle = "Clone CSR";
                    break;
            }
            populateSubjectForm();
        }
        public CSREditor(Types type, BuddyData.PKI.Certificate cert_to_clone)
        {
            switch (type)
            {
                case Types.New:
                    // New and Edit load the template with the dnQualifier field and stop copying
                    // values at that field. Renew passes false, which loads the other template and
                    // copies every matching name.
                    view_model = new ViewModel(cert_to_clone, true);
                    view_model.WindowTitle = "New CSR";
                    break;
                case Types.Edit:
                    view_model = new ViewModel(cert_to_clone, true);
                    view_model.WindowTitle = "Clone Certificate";
                    break;
                case Types.Renew:
                    view_model = new ViewModel(cert_to_clone, false);
                    view_model.EnableComboBoxes = false;
                    view_model.WindowTitle = "Renew Certificate";
                    // For a renewal, Editable is cleared on every subject field and
                    // EnableComboBoxes, which the country combo box binds to, is set false. The
                    // subject copied from the certificate is then meant to stay as it is.
                    foreach (SubjectNameField f in view_model.SubjectNameFields) f.Editable = false;
                    break;
            }
            InitializeComponent();
            DataContext = view_model;
            populateSubjectForm();
        }
        private void populateSubjectForm()
        {
            /* Columns */
            ColumnDefinition c1 = new ColumnDefinition();
            // The star widths split the grid one to two: labels get a third of the width and
            // inputs get two thirds.
            c1.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition c2 = new ColumnDefinition();
            c2.Width = new GridLength(2, GridUnitType.Star);
            gridDN.ColumnDefinitions.Add(c1);
            gridDN.ColumnDefinitions.Add(c2);

            /* Add rows */
            int index = 0;
            // index counts the fields in order, so each field's label and input share the row at
            // that position. The row definition is added after its children, which is fine because
            // Grid resolves rows at layout time.
            foreach (SubjectNameField f in view_model.SubjectNameFields)
            {
                RowDefinition row = new RowDefinition();
                row.Height = new GridLength(1, GridUnitType.Auto);

                System.Windows.Controls.Label label = BuddyDynamicUI.createLabel(f);
                Grid.SetRow(label, index);
                Grid.SetColumn(label, 0);
                gridDN.Children.Add(label);

                // Fields whose type is none of string, shortstring, email or country get a label
                // but no input control.
                if (string.Equals(f.Type, "string", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f.Type, "shortstring", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f.Type, "email", StringComparison.OrdinalIgnoreCase))
                {
                    TextBox textBox = BuddyDynamicUI.createBoundTextBox(f, new SubjectValidityConverter());
                    Grid.SetRow(textBox, index);
                    Grid.SetColumn(textBox, 1);
                    gridDN.Children.Add(textBox);
                }
                else if (string.Equals(f.Type, "country", StringComparison.OrdinalIgnoreCase))
                {
                    // A prefilled country value is matched case-insensitively against each
                    // region's Name. If nothing matches, SelectedCountry keeps its current value.
                    // An empty value selects the first region, and the setter then writes that
                    // region's Name back into field "C".
                    if (!string.IsNullOrEmpty(f.SubjectValue))
                    {
                        RegionInfo region = view_model.Countries.FirstOrDefault(country => string.Equals(country.Name, f.SubjectValue, StringComparison.OrdinalIgnoreCase));
                        if (region != null)
                        {
                            view_model.SelectedCountry = region;
                        }
                    }
                    else view_model.SelectedCountry = view_model.Countries[0];

                    // The combo box binds to view model properties by their string names. Renaming
                    // Countries, SelectedCountry or EnableComboBoxes means changing these strings
                    // as well.
                    ComboBox comboBox = BuddyDynamicUI.createBoundComboBox("Countries", "SelectedCountry", "EnableComboBoxes");
                    comboBox.ItemTemplate = BuddyDynamicUI.createCountryDataTemplate();
                    Grid.SetRow(comboBox, index);
                    Grid.SetColumn(comboBox, 1);
                    gridDN.Children.Add(comboBox);
                }

                gridDN.RowDefinitions.Add(row);
                ++index;
            }
        }
        /// <summary>
        /// Returns only the fields that have a value. The file name is the CN value, an underscore
        /// and a 10-character random token, with all whitespace removed. For example, CN "My
        /// Device" gives "MyDevice_" plus the token. Without a filled CN, file_name stays empty.
        /// </summary>
        private List<SubjectNameField> getFilledInFields(out string file_name)
        {
            List<SubjectNameField> filled_in = new List<SubjectNameField>();
            file_name = string.Empty;
            foreach (SubjectNameField f in view_model.SubjectNameFields)
            {
                if (!string.IsNullOrEmpty(f.SubjectValue))
                {
                    filled_in.Add(f);
                    if (f.oid.Equals(X509Name.CN))
                    {
                        string token = UtilityFunctions.generateRandomStr(10);
                        file_name = System.Text.RegularExpressions.Regex.Replace(f.SubjectValue + "_" + token, @"\s+", "");
                    }
                }
            }
            return filled_in;
        }
        private void execOk(object sender, ExecutedRoutedEventArgs e)
        {
            // Validation happens here and not in canexecOk, so OK can always be pressed and gets a
            // warning when required data is missing.
            if (!canSubmit())
            {
                MessageBox.Show(Properties.Resources.msgSubjectFieldsMissingBody, Properties.Resources.msgSubjectFieldsMissingTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                e.Handled = true;
                return;
            }
            PasswordDialog p = new PasswordDialog("CSR Generation", PasswordDialog.Types.NewCSR);
            bool? ok = DialogHelper.ShowDialog(this, p);
            // Nothing is generated unless the password dialog returns true; a false or null result
            // leaves the editor open.
            if (ok == true)
            {
                try
                {
                    BuddyData.PKI.CSR csr_to_create = new BuddyData.PKI.CSR(true);
                    // The same call builds the field list and the file name, so both come from one
                    // pass over the same field values.
                    List<SubjectNameField> filled_in_fields = getFilledInFields(out string filename);
                    csr_to_create.Filename = filename;

                    csr_to_create.Attributes.SubjectNameFields = filled_in_fields;
                    csr_to_create.MessageDigest = view_model.SelectedHashAlgorithm;
                    csr_to_create.KeyAlgorithm = view_model.SelectedKeyingAlgorithm;
                    // The generation time is stored in UTC and not in local time.
                    csr_to_create.GenerationDateUTC = DateTime.UtcNow;
                    // The waiting dialog's return value is not checked. Once it returns without
                    // throwing, the editor closes with true.
                    DialogHelper.ShowDialog(this, new WaitingDialog(csr_to_create, p.NewPassword));
                    DialogResult = true;
                }
                catch (ApplicationException)
                {
                    // After an ApplicationException, or any other exception caught below,
                    // DialogResult stays unset and the editor remains open.
                    MessageBox.Show(Properties.Resources.msgCSRGenerateFailedBody, Properties.Resources.msgCSRGenerateFailedTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { /* To discard TaskCanceledException */ }
            }
        }
        /// <summary>
        /// The loop never breaks early. checkValidity therefore refreshes every field's
        /// ValidityFlag, and every bad field can turn red at once through SubjectValidityConverter.
        /// Empty optional fields do not block submission.
        /// </summary>
        private bool canSubmit()
        {
            bool can_submit = true;
            foreach (SubjectNameField f in view_model.SubjectNameFields)
            {
                f.checkValidity();
                switch (f.ValidityFlag)
                {
                    case SubjectNameField.ValidityFlags.Invalid:
                    case SubjectNameField.ValidityFlags.RequiredEmpty:
                        can_submit = false;
                        break;
                    case SubjectNameField.ValidityFlags.Empty:
                    case SubjectNameField.ValidityFlags.Valid:
                    default:
                        break;
                }
            }
            return can_submit;
        }
        /// <summary>
        /// Always true; the real check is canSubmit inside execOk.
        /// </summary>
        private void canexecOk(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = true; }

        /// <summary>
        /// Setting DialogResult closes the modal window and returns false to the caller.
        /// </summary>
        private void execCancel(object sender, ExecutedRoutedEventArgs e) { DialogResult = false; }
        private void canexecCancel(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = true; }


        public static RoutedCommand CmdOk = new RoutedCommand();
        public static RoutedCommand CmdCancel = new RoutedCommand();
        /// <summary>
        /// Holds the template's subject fields, the two keying algorithms from the template, and
        /// the current selections. Setters pass the backing field and the property name to
        /// setProperty.
        /// </summary>
        private sealed class ViewModel : BuddyViewModel
        {
            private BuddyData.Algorithms.KeyingAlgorithm selected_keying_algorithm;
            private BuddyData.Algorithms.AlgorithmDefinitions.MessageDigests selected_hash_algorithm;
            private RegionInfo selected_country;
            private bool enable_combo_boxes;
            /// <summary>
            /// This initial title is what the window shows whenever a constructor sets no title of
            /// its own.
            /// </summary>
            private string window_title = "New CSR";
            private string algorithm_attribute_label = "Curve";

            public ObservableCollection<KeyingAlgorithm> KeyingAlgorithms { get; set; } = new ObservableCollection<KeyingAlgorithm>();
            public ObservableCollection<SubjectNameField> SubjectNameFields { get; set; } = new ObservableCollection<SubjectNameField>();
            public string WindowTitle
            {
                get { return window_title; }
                set { setProperty(ref window_title, value, "WindowTitle"); }
            }
            public string AlgorithmAttributeLabel
            {
                get { return algorithm_attribute_label; }
                set { setProperty(ref algorithm_attribute_label, value, "AlgorithmAttributeLabel"); }
            }
            public KeyingAlgorithm SelectedKeyingAlgorithm
            {
                get { return selected_keying_algorithm; }
                set
                {
                    // The check uses the exact runtime type, so the value must not be null. A type
                    // other than ECCAlgorithm or RSAAlgorithm leaves the label unchanged.
                    if (value.GetType() == typeof(ECCAlgorithm))
                    {
                        AlgorithmAttributeLabel = "Curve";
                    }
                    else if (value.GetType() == typeof(RSAAlgorithm))
                    {
                        AlgorithmAttributeLabel = "Key Length";
                    }
                    setProperty(ref selected_keying_algorithm, value, "SelectedKeyingAlgorithm");
                }
            }
            private string CSR_button = "Configure certificate information";
            public string CSRButton
            {
                get { return CSR_button; }
                set { setProperty(ref CSR_button, value, "CSRButton"); }
            }
            public AlgorithmDefinitions.MessageDigests SelectedHashAlgorithm
            {
                get { return selected_hash_algorithm; }
                set { setProperty(ref selected_hash_algorithm, value, "SelectedHashAlgorithm"); }
            }

            /// <summary>
            /// After storing the value, the setter copies the region's Name into the first field
            /// named exactly "C", with a case-sensitive comparison. A null value would throw if
            /// such a field exists.
            /// </summary>
            public RegionInfo SelectedCountry
            {
                get { return selected_country; }
                set
                {
                    setProperty(ref selected_country, value, "SelectedCountry");
                    foreach (SubjectNameField f in SubjectNameFields) if (f.Name.Equals("C"))
                        {
                            f.SubjectValue = value.Name;
                            break;
                        }
                }
            }

            public bool EnableComboBoxes
            {
                get { return enable_combo_boxes; }
                set { setProperty(ref enable_combo_boxes, value, "EnableComboBoxes"); }
            }

            public ObservableCollection<RegionInfo> Countries { get; set; } = new ObservableCollection<RegionInfo>();
            /// <summary>
            /// SubjectNameFields is an auto-property without notification, so loadTemplate replaces
            /// it only here, before the window binds to it.
            /// </summary>
            public ViewModel()
            {
                loadTemplate(true);
                EnableComboBoxes = true;
                Countries = new ObservableCollection<RegionInfo>(GetCountries());
            }
            public ViewModel(BuddyData.PKI.CSR cloned_csr)
            {
                EnableComboBoxes = true;
                Countries = new ObservableCollection<RegionInfo>(GetCountries());
                loadTemplate(true);
                if (cloned_csr != null)
                {
                    // Values are matched to template fields by OID. The inner loop stops at the
                    // field named "dnQualifier", so that field and any after it are never filled
                    // from the cloned CSR. For example, with a template order of CN, O,
                    // dnQualifier, C, a C value is not copied.
                    foreach (SubjectNameField f in cloned_csr.Attributes.SubjectNameFields)
                    {
                        foreach (SubjectNameField g in SubjectNameFields)
                        {
                            if (g.Name.Equals("dnQualifier")) break;
                            if (g.oid.Equals(f.oid))
                            {
                                g.SubjectValue = f.SubjectValue;
                                break;
                            }
                        }
                    }
                    // The template's instance of the same exact type takes the source's curve or
                    // key length and becomes the selection. Any match that is not ECCAlgorithm is
                    // cast to RSAAlgorithm.
                    foreach (KeyingAlgorithm k in KeyingAlgorithms)
                    {
                        if (cloned_csr.KeyAlgorithm.GetType() == k.GetType())
                        {
                            if (k.GetType() == typeof(ECCAlgorithm))
                            {
                                ECCAlgorithm ecc_key = (ECCAlgorithm)k;
                                ecc_key.Curve = ((ECCAlgorithm)cloned_csr.KeyAlgorithm).Curve;
                                SelectedKeyingAlgorithm = ecc_key;
                            }
                            else
                            {
                                RSAAlgorithm rsa_key = (RSAAlgorithm)k;
                                rsa_key.Length = cloned_csr.KeyAlgorithm.Length;
                                SelectedKeyingAlgorithm = rsa_key;
                            }
                            break;
                        }
                    }
                }
            }
            public ViewModel(BuddyData.PKI.Certificate cert_to_clone, bool withDNQ)
            {
                EnableComboBoxes = true;
                Countries = new ObservableCollection<RegionInfo>(GetCountries());
                loadTemplate(withDNQ);
                if (cert_to_clone != null)
                {
                    // DecomposeDN yields name and value pairs that are matched to template fields
                    // by Name. When withDNQ is false there is no stop at dnQualifier, so every
                    // name present is copied.
                    List<KeyValuePair<string, string>> subject_name = CertificateOperations.DecomposeDN(cert_to_clone.SubjectInfo);
                    foreach (KeyValuePair<string, string> x in subject_name)
                    {
                        foreach (SubjectNameField f in SubjectNameFields)
                        {
                            if (withDNQ && f.Name.Equals("dnQualifier")) break;
                            if (f.Name.Equals(x.Key))
                            {
                                f.SubjectValue = x.Value;
                                break;
                            }
                        }
                    }
                    foreach (KeyingAlgorithm k in KeyingAlgorithms)
                    {
                        // With a null key algorithm the comparison is false for every entry, so
                        // the template's default selection stays.
                        if (cert_to_clone.KeyAlgorithm?.GetType() == k.GetType())
                        {
                            if (k.GetType() == typeof(ECCAlgorithm))
                            {
                                ECCAlgorithm ecc_key = (ECCAlgorithm)k;
                                ecc_key.Curve = ((ECCAlgorithm)cert_to_clone.KeyAlgorithm).Curve;
                                SelectedKeyingAlgorithm = ecc_key;
                            }
                            else
                            {
                                RSAAlgorithm rsa_key = (RSAAlgorithm)k;
                                rsa_key.Length = cert_to_clone.KeyAlgorithm.Length;
                                SelectedKeyingAlgorithm = rsa_key;
                            }
                            break;
                        }
                    }
                }
            }
            private static List<RegionInfo> GetCountries()
            {
                // Builds one RegionInfo per specific culture, collapses duplicates with RegionInfo
                // equality, and sorts by English name. Countries[0], the default country, is the
                // alphabetically first region.
                return CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(cult => new RegionInfo(cult.Name))
                    .Distinct().OrderBy(q => q.EnglishName).ToList();
            }
            private void loadTemplate(bool withDNQ)
            {
                // Item1 is the template CSR, which supplies the fields and the digest. Item2 is
                // selected when Item4 equals "RSA"; otherwise Item3 is selected.
                var TemplateData = CSRCollection.Instance.loadCSRTemplate(withDNQ);
                SubjectNameFields = new ObservableCollection<SubjectNameField>(TemplateData.Item1.Attributes.SubjectNameFields);
                // The list is appended to and not cleared, so loadTemplate is called once per view
                // model, from its constructors.
                KeyingAlgorithms.Add(TemplateData.Item2);
                KeyingAlgorithms.Add(TemplateData.Item3);
                SelectedHashAlgorithm = TemplateData.Item1.MessageDigest;
                if (TemplateData.Item4.Equals("RSA")) SelectedKeyingAlgorithm = TemplateData.Item2;
                else SelectedKeyingAlgorithm = TemplateData.Item3;
            }
        }

    }

    #region Converters
    public sealed class AlgorithmOptionVisibilityConverter : BuddyValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing algorithm or parameter hides the element. Hidden still reserves its layout
            // space, unlike Collapsed.
            if (parameter == null || value == null) return Visibility.Hidden;
            try
            {
                KeyingAlgorithm algorithm = (KeyingAlgorithm)value;
                string str_param = (string)parameter;
                // The element is visible only when the algorithm's Name equals the parameter
                // string exactly. A failed cast also hides it.
                return algorithm.Name.Equals(str_param) ? Visibility.Visible : Visibility.Hidden;
            }
            catch { return Visibility.Hidden; }
        }
    }
    public sealed class SubjectValidityConverter : BuddyValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value gives the normal border. A value that is not a ValidityFlags makes the
            // cast throw, and the catch returns red.
            if (value == null) return SystemColors.ActiveBorderBrush;
            try
            {
                SubjectNameField.ValidityFlags flag = (SubjectNameField.ValidityFlags)value;
                // Only Invalid and RequiredEmpty give a red border; Empty and Valid give the
                // system border brush.
                return (flag == SubjectNameField.ValidityFlags.Invalid
                    || flag == SubjectNameField.ValidityFlags.RequiredEmpty) ? Brushes.Red
                    : SystemColors.ActiveBorderBrush;
            }
            catch { return Brushes.Red; }
        }
    }
    /// <summary>
    /// Current, maximum and total throughput of a connection in one direction, with change notification.
    /// </summary>
    public class BuddyConnectionStats : BuddyPropertyChangedEvent, System.ComponentModel.INotifyPropertyChanged
    {

        /// <summary>
        /// Connection direction
        /// </summary>
        public string Direction { get; private set; }

        /// <summary>
        /// Current bits per second
        /// </summary>
        private string current = string.Empty;
        /// <summary>
        /// Values are stored as preformatted strings, such as output of FormatBitsPerSec. A change
        /// notification is raised only when the text actually differs.
        /// </summary>
        public string Current
        {
            get => current;
            set
            {
                if (current != value)
                {
                    current = value;
                    onPropertyChanged(nameof(Current));
                }
            }
        }
        /// <summary>
        /// Max bits per second
        /// </summary>
        private string max = string.Empty;
        public string Max
        {
            get => max;
            set
            {
                if (max != value)
                {
                    max = value;
                    onPropertyChanged(nameof(Max));
                }
            }
        }
        /// <summary>
        /// Total transferred
        /// </summary>
        private string total = string.Empty;
        public string Total
        {
            get => total;
            set
            {
                if (total != value)
                {
                    total = value;
                    onPropertyChanged(nameof(Total));
                }
            }
        }
        /// <summary>
        /// Creates the statistics for the given direction
        /// </summary>
        public BuddyConnectionStats(string direction)
        {
            Direction = direction;
        }
        /// <summary>
        /// Each setter raises a notification only for a value that was not already empty.
        /// </summary>
        public void Reset()
        {
            Current = string.Empty;
            Max = string.Empty;
            Total = string.Empty;
        }

        /// <summary>
        /// Format bits per second as a string
        /// </summary>
        public static string FormatBitsPerSec(double bps)
        {
            // Uses decimal steps of 1000 with strict comparisons: 1000 stays "1000 bps", and
            // 1,500,000 becomes "1.50 Mbps". Insert(1, ...) puts the prefix after the leading
            // space, turning " bps" into " Mbps".
            double val = bps;
            string units = " bps";
            if (val > 1e9)
            {
                units = units.Insert(1, "G");
                val /= 1e9;
            }
            else if (val > 1e6)
            {
                units = units.Insert(1, "M");
                val /= 1e6;
            }
            else if (val > 1e3)
            {
                units = units.Insert(1, "K");
                val /= 1e3;
            }
            else return $"{val:0}{units}";
            return $"{val:0.00}{units}";
        }
        /// <summary>
        /// Format bytes as a string
        /// </summary>
        public static string FormatBytes(UInt64 bytes)
        {
            // Uses binary steps of 1024 with strict comparisons: 1024 gives "1024 B", and 1536
            // gives "1.50 KB". Values above 1073741824 are shown in GB with two decimals.
            double val = bytes;
            string units = " B";
            if (val > 1073741824)
            {
                units = units.Insert(1, "G");
                val /= 1073741824;
            }
            else if (val > 1048576)
            {
                units = units.Insert(1, "M");
                val /= 1048576;
            }
            else if (val > 1024)
            {
                units = units.Insert(1, "K");
                val /= 1024;
            }
            else return $"{val:0}{units}";
            return $"{val:0.00}{units}";
        }
    }

    #endregion
}
