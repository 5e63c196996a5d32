using System.ComponentModel;
using System.Text.RegularExpressions;

using BuddyUI;

using Org.BouncyCastle.Asn1;

namespace BuddyData.PKI
{
    /// <summary>
    /// One attribute of a certificate subject (CN, O, ...) as the CSR editor shows and validates it.
    /// </summary>
    public class SubjectNameField : BuddyPropertyChangedEvent, INotifyPropertyChanged
    {
        /// <summary>
        /// Empty is an optional field left blank. RequiredEmpty is a required field left blank.
        /// </summary>
        public enum ValidityFlags { Valid, Invalid, Empty, RequiredEmpty }

        private readonly string pattern;
        private string subject_value = string.Empty;
        /// <summary>
        /// Stays Valid until checkValidity runs, even for a required field that is empty.
        /// </summary>
        private ValidityFlags validity_flag = ValidityFlags.Valid;

        /// <summary>
        /// Creates a field.
        /// </summary>
        /// <param name="name">short name as DecomposeDN names it ("CN", "dnQualifier", ...)</param>
        /// <param name="oid"></param>
        /// <param name="label"></param>
        /// <param name="type">"string", "shortstring", "email" or "country"</param>
        /// <param name="required"></param>
        /// <param name="pattern">regular expression a value must match</param>
        /// <param name="tooltip"></param>
        public SubjectNameField(string name, DerObjectIdentifier oid, string label, string type, bool required, string pattern, string tooltip)
        {
            Name = name;
            this.oid = oid;
            Label = label;
            Type = type;
            Required = required;
            this.pattern = pattern;
            Tooltip = tooltip;
        }

        #region Properties
        public string Name { get; }

        public DerObjectIdentifier oid { get; }

        public string Label { get; }

        public string Type { get; }

        public bool Required { get; }

        public string Tooltip { get; }

        public bool Editable { get; set; } = true;

        public string SubjectValue
        {
            get { return subject_value; }
            set
            {
                // Only a real change raises the event. Validity is not rechecked here: callers
                // must call checkValidity.
                if (subject_value != value)
                {
                    subject_value = value;
                    onPropertyChanged("SubjectValue");
                }
            }
        }

        public ValidityFlags ValidityFlag
        {
            get { return validity_flag; }
            // Only checkValidity changes the flag.
            private set
            {
                if (validity_flag != value)
                {
                    validity_flag = value;
                    onPropertyChanged("ValidityFlag");
                }
            }
        }
        #endregion

        /// <summary>
        /// Sets ValidityFlag from the value: RequiredEmpty, Empty, Invalid (does not match the pattern) or Valid.
        /// </summary>
        public void checkValidity()
        {
            // Null and "" both count as empty. The pattern is never applied to them, so an empty
            // optional field is never Invalid.
            if (string.IsNullOrEmpty(SubjectValue))
                ValidityFlag = Required ? ValidityFlags.RequiredEmpty : ValidityFlags.Empty;
            else
                ValidityFlag = Regex.IsMatch(SubjectValue, pattern) ? ValidityFlags.Valid : ValidityFlags.Invalid;
        }
    }
}
