/*
 * Models one gateway endpoint for UI binding: its address, protocol, port and priority, plus
 * status fields that hold only runtime state. Most setters call onPropertyChanged only when the
 * value differs. The gateway address is checked as an FQDN or IP each time it changes, and the
 * result sets ValidityFlag. For Newtonsoft JSON, Protocol and Port are written as strings, while
 * the status and display properties are skipped. ConnectionError is a plain holder for one message
 * and its severity.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using BuddyData.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using BuddyUI;
using System.Collections.Generic;

namespace BuddyData
{
    public class Connection : BuddyPropertyChangedEvent, INotifyPropertyChanged
    {
        [Newtonsoft.Json.JsonIgnore]
        public List<ConnectionError> ConnectionErrors { get { return connection_errors; } 
            // A null list is ignored, while any non-null list, even the same one, raises a
            // notification.
            set 
            {
                if (value != null)
                {
                    connection_errors = value;
                    onPropertyChanged("ConnectionErrors");
                }
            }
        }

        public string GatewayAddress
        {
            get
            {
                return gateway_address;
            }
            set
            {
                // Validation runs only on a change, so a new Connection keeps ValidityFlag at Info
                // until a different address is assigned.
                if (gateway_address != value)
                {
                    gateway_address = value;
                    onPropertyChanged("GatewayAddress");
                    // quick validation
                    if (Validators.IsValidFQDN(gateway_address) || Validators.IsValidIP(gateway_address))
                    {
                        ValidityFlag = ValidityFlags.Ok;
                    }
                    else
                    {
                        ValidityFlag = ValidityFlags.Error;
                    }
                }

            }
        }

        public enum Protocols { UDP, TCP };

        [JsonConverter(typeof(StringEnumConverter))]
        public Protocols Protocol
        {
            get
            {
                return protocol;
            }
            set
            {
                if (protocol != value)
                {
                    protocol = value;
                    onPropertyChanged("Protocol");
                }
            }
        }

        /// <summary>
        /// A plain auto-property with no change notification, so bound views do not see updates to
        /// it.
        /// </summary>
        public int Priority { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string ProtocolString { get { return Protocol.ToString(); } }

        [TypeConverter(typeof(EnumDescriptionTypeConverter))]
        public enum Ports
        {
            /// <summary>
            /// StringEnumConverter writes the EnumMember value, so the JSON holds "1194" or "443"
            /// rather than the member names.
            /// </summary>
            [Description("1194")]
            [EnumMember(Value = "1194")]
            p1194,
            [Description("443")]
            [EnumMember(Value = "443")]
            p443
        };

        [JsonConverter(typeof(StringEnumConverter))]
        public Ports Port
        {
            get
            {
                return port;
            }
            set
            {
                if (port != value)
                {
                    port = value;
                    onPropertyChanged("Port");
                }
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public string PortString { get { return Port.ToString().Substring(1); } }

        public enum ValidityFlags { Info, Error, Ok };

        [Newtonsoft.Json.JsonIgnore]
        public ValidityFlags ValidityFlag
        {
            get
            {
                return validity_flag;
            }
            set
            {
                if (validity_flag != value)
                {
                    validity_flag = value;
                    onPropertyChanged("ValidityFlag");
                }
            }
        }

        public enum ConnectivityStatuses { None, Busy, Ok, Error };

        [Newtonsoft.Json.JsonIgnore]
        public ConnectivityStatuses ConnectivityStatus
        {
            get
            {
                return connectivity_status;
            }
            set
            {
                if (connectivity_status != value)
                {
                    connectivity_status = value;
                    onPropertyChanged("ConnectivityStatus");
                }
            }
        }

        private List<ConnectionError> connection_errors = new List<ConnectionError>();
        private string gateway_address = string.Empty;
        /// <summary>
        /// Each new T() gives that enum's first member: UDP, p1194, Info and None.
        /// </summary>
        private Protocols protocol = new Protocols();
        private Ports port = new Ports();
        private ValidityFlags validity_flag = new ValidityFlags();
        private ConnectivityStatuses connectivity_status = new ConnectivityStatuses();

        public Connection()
        {
        }

        /// <summary>
        /// Assigns through the setters, so the copied address is validated and notifications are
        /// raised. Errors and connectivity status are not copied and keep their defaults, while
        /// ValidityFlag comes from the address check.
        /// </summary>
        public Connection(Connection cloned_conn)
        {
            this.GatewayAddress = String.Copy(cloned_conn.GatewayAddress);
            this.Protocol = cloned_conn.Protocol;
            this.Port = cloned_conn.Port;
            this.Priority = cloned_conn.Priority;
        }
    }

    public class ConnectionError
    {
        public ConnectionError()
        {
        }

        public enum ErrorLevel { Info, Warn, Error }

        /// <summary>
        /// Defaults to Error.
        /// </summary>
        public ErrorLevel Icon
        {
            get
            {
                return icon;
            }
            set
            {
                icon = value;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return error_message;
            }
            // A null message is ignored and the previous text kept, so ErrorMessage is never null.
            set
            {
                if (value != null)
                {
                    error_message = value;
                }
            }
        }

        private ErrorLevel icon = ErrorLevel.Error;
        private string error_message = "";

    }
}
