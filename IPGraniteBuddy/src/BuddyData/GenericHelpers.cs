/*
 * Gives enum values a display text taken from their Description attribute, and defines the
 * algorithm option enums that use it. Each enum in AlgorithmDefinitions carries two converters.
 * The TypeConverter sends string conversion through EnumDescriptionTypeConverter. Newtonsoft's
 * StringEnumConverter writes and reads the EnumMember value as JSON text. The two texts can
 * differ, so a shown label is not always the stored JSON value.
 */
using System;
using System.ComponentModel;
using System.Management;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.ServiceProcess;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ICSharpCode.SharpZipLib.Zip;
using System.Net.NetworkInformation;
using System.Windows.Controls.Primitives;
using ICSharpCode.SharpZipLib.BZip2;
using static BuddyData.Algorithms.AlgorithmDefinitions;
using BuddyData.Helpers;
using BuddyData.Algorithms;
using System.Dynamic;
using BuddyUI;
using System.Windows;

namespace BuddyData.Helpers
{
    #region EnumDescriptions


    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type)
            : base(type)
        {
        }

        /// <summary>
        /// Finds the field whose name equals value.ToString() and returns its first Description, or
        /// the field name if that description is empty; for example ECCurveType.bp384r1 finds field
        /// bp384r1 and yields brainpoolp384r1.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value != null)
                {
                    // An undefined number such as 7 prints as "7", which matches no field, so
                    // GetField returns null and the method falls through to the empty string.
                    FieldInfo fi = value.GetType().GetField(value.ToString());
                    if (fi != null)
                    {
                        var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                        return ((attributes.Length > 0) && (!String.IsNullOrEmpty(attributes[0].Description))) ? attributes[0].Description : value.ToString();
                    }
                }
                // A null value, or one with no matching field, becomes an empty string rather than
                // throwing.
                return string.Empty;
            }
            // Any destination type other than string gets the plain EnumConverter behaviour.
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
    #endregion

}

namespace BuddyData.Algorithms
{
    #region AlgorithmDefinitions
    /// <summary>
    /// Holds the algorithm option enums; callers bring it in with using static so the enum names
    /// appear unqualified.
    /// </summary>
    public static class AlgorithmDefinitions
    {
        [TypeConverter(typeof(EnumDescriptionTypeConverter))]
        [JsonConverter(typeof(StringEnumConverter))]
        public enum KeyExchanges
        {
            [EnumMember(Value = "DHE-RSA")]
            [Description("DHE-RSA")]
            DHE_RSA,

            [EnumMember(Value = "ECDHE-RSA")]
            [Description("ECDHE-RSA")]
            ECHDE_RSA,

            [EnumMember(Value = "ECDHE-ECDSA")]
            [Description("ECDHE-ECDSA")]
            ECHDE_ECDSA
        }

        [TypeConverter(typeof(EnumDescriptionTypeConverter))]
        [JsonConverter(typeof(StringEnumConverter))]
        public enum MessageDigests
        {
            [EnumMember(Value = "SHA256")]
            [Description("SHA256")]
            SHA256,

            [EnumMember(Value = "SHA384")]
            [Description("SHA384")]
            SHA384,

            [EnumMember(Value = "SHA512")]
            [Description("SHA512")]
            SHA512
        }

        [TypeConverter(typeof(EnumDescriptionTypeConverter))]
        [JsonConverter(typeof(StringEnumConverter))]
        public enum ECCurveType
        {
            [EnumMember(Value = "secp256r1")]
            [Description("secp256r1")]
            secp256r1,

            [EnumMember(Value = "secp384r1")]
            [Description("secp384r1")]
            secp384r1,

            [EnumMember(Value = "secp521r1")]
            [Description("secp521r1")]
            secp521r1,

            /// <summary>
            /// For the bp curves, JSON stores the short EnumMember name while the type converter
            /// shows the longer Description text.
            /// </summary>
            [EnumMember(Value = "bp256r1")]
            [Description("brainpoolp256r1")]
            bp256r1,

            [EnumMember(Value = "bp384r1")]
            [Description("brainpoolp384r1")]
            bp384r1,

            [EnumMember(Value = "bp521r1")]
            [Description("brainpoolp512r1")]
            bp521r1
        }

        [TypeConverter(typeof(EnumDescriptionTypeConverter))]
        [JsonConverter(typeof(StringEnumConverter))]
        public enum CipherModes
        {
            [EnumMember(Value = "CBC")]
            [Description("CBC")]
            CBC,

            [EnumMember(Value = "GCM")]
            [Description("GCM")]
            GCM
        }
    }
    #endregion
}
