/*
 * Describes the key-pair algorithms that can be chosen, RSA and elliptic curve. Each gives a
 * display name, a signature name, a key length in bits and a BouncyCastle ASN.1 object identifier.
 * For JSON, the chosen size or curve is written as "DefaultValue". The option lists are left out
 * through Newtonsoft's ShouldSerialize convention.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.TeleTrust;
using Org.BouncyCastle.Asn1.X509;

using System;
using System.Collections.Generic;

namespace BuddyData.Algorithms
{
    /// <summary>
    /// Derived constructors fill name and signature_name; the base leaves them as empty strings.
    /// </summary>
    public abstract class KeyingAlgorithm
    {
        protected string name = string.Empty;
        protected string signature_name = string.Empty;

        protected KeyingAlgorithm()
        {
        }

        public abstract int Length { get; set; }

        public abstract DerObjectIdentifier GetOID();

        public string Name
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// Not serialized; it is "RSA" for RSAAlgorithm and "ECDSA" for ECCAlgorithm.
        /// </summary>
        [JsonIgnore]
        public string SignatureName
        {
            get
            {
                return this.signature_name;
            }
        }

        /// <summary>
        /// Display format for algorithm
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this.Name;
        }
    }

    public sealed class RSAAlgorithm : KeyingAlgorithm
    {
        /// <summary>
        /// Serialized as "DefaultValue" and written first; 2048 unless set otherwise.
        /// </summary>
        [JsonProperty(PropertyName = "DefaultValue", Order = 1)]
        public override int Length { get; set; } = 2048;

        /// <summary>
        /// Offered sizes; ShouldSerializeKeyLengths keeps them out of JSON, so deserialization
        /// leaves this initial array.
        /// </summary>
        public int[] KeyLengths { get; set; } = { 2048, 3072, 4096 };

        public RSAAlgorithm() : base()
        {
            this.name = "RSA";
            this.signature_name = "RSA";
        }

        /// <summary>
        /// The same identifier is returned whatever Length is.
        /// </summary>
        public override DerObjectIdentifier GetOID()
        {
            return X509ObjectIdentifiers.IdEARsa;
        }

        public bool ShouldSerializeKeyLengths()
        {
            // don't serialize the parameters array
            return false;
        }
    }

    public sealed class ECCAlgorithm : KeyingAlgorithm
    {
        /// <summary>
        /// Written as the enum name string rather than its number, under "DefaultValue".
        /// </summary>
        [JsonProperty(PropertyName = "DefaultValue", Order = 1)]
        [JsonConverter(typeof(StringEnumConverter))]
        public AlgorithmDefinitions.ECCurveType Curve { get; set; }

        public List<AlgorithmDefinitions.ECCurveType> Curves { get; set; }

        /// <summary>
        /// Hide setter
        /// </summary>
        [JsonIgnore]
        public override int Length
        {
            get
            {
                switch (this.Curve)
                {
                    case AlgorithmDefinitions.ECCurveType.secp256r1:
                    case AlgorithmDefinitions.ECCurveType.bp256r1:
                        return 256;

                    case AlgorithmDefinitions.ECCurveType.secp384r1:
                    case AlgorithmDefinitions.ECCurveType.bp384r1:
                        return 384;

                    case AlgorithmDefinitions.ECCurveType.secp521r1:
                        return 521;

                    case AlgorithmDefinitions.ECCurveType.bp521r1:
                        return 512;

                    default:
                        return 256;
                }
            }
            set => throw new NotSupportedException();
        }

        public ECCAlgorithm() : base()
        {
            this.name = "EC";
            this.signature_name = "ECDSA";
            this.Curves = new List<AlgorithmDefinitions.ECCurveType>();
        }

        /// <summary>
        /// With true, six curves are offered (three secp, three brainpool); Curve itself is left
        /// unset here.
        /// </summary>
        public ECCAlgorithm(bool withDefaultCurves) : base()
        {
            this.name = "EC";
            this.signature_name = "ECDSA";
            this.Curves = new List<AlgorithmDefinitions.ECCurveType>();
            if (withDefaultCurves)
            {
                Curves.Add(AlgorithmDefinitions.ECCurveType.secp256r1);
                Curves.Add(AlgorithmDefinitions.ECCurveType.secp384r1);
                Curves.Add(AlgorithmDefinitions.ECCurveType.secp521r1);
                Curves.Add(AlgorithmDefinitions.ECCurveType.bp256r1);
                Curves.Add(AlgorithmDefinitions.ECCurveType.bp384r1);
                Curves.Add(AlgorithmDefinitions.ECCurveType.bp521r1);
            }
        }

        /// <summary>
        /// secp curves are looked up by enum name. Brainpool names are built from Length, for
        /// example bp521r1 gives Length 512 and so "brainpoolP512r1". Any other curve gives null.
        /// </summary>
        public override DerObjectIdentifier GetOID()
        {
            switch (this.Curve)
            {
                case AlgorithmDefinitions.ECCurveType.secp256r1:
                case AlgorithmDefinitions.ECCurveType.secp384r1:
                case AlgorithmDefinitions.ECCurveType.secp521r1:
                    return SecNamedCurves.GetOid(this.Curve.ToString());

                case AlgorithmDefinitions.ECCurveType.bp256r1:
                case AlgorithmDefinitions.ECCurveType.bp384r1:
                case AlgorithmDefinitions.ECCurveType.bp521r1:
                    return TeleTrusTNamedCurves.GetOid("brainpoolP" + this.Length + "r1");
            }

            return null;
        }

        /// <summary>
        /// Keeps the offered curve list out of JSON, so only the chosen Curve is written.
        /// </summary>
        public bool ShouldSerializeCurves()
        {
            // don't serialize the parameters array
            return false;
        }
    }
}
