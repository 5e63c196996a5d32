/*
 * Declares the data contracts the UI exchanges with the service, and the event arguments its
 * asynchronous operations complete with. Each contract carries the Name and the
 * RoadWarriorServiceWCF Namespace of the service's type, so the DataContractSerializer matches the
 * two sides by those strings rather than by the C# namespace. ResultCompletedEventArgs<T> keeps
 * the raw result array. On reading Result it first rethrows any error or cancellation, then casts
 * the first element. Each subclass only fixes T to the value that one operation answers.
 */
namespace BuddyUI.RoadWarriorService {
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;


    /// <summary>
    /// Name and Namespace must stay equal to the service side's contract; a change to either stops
    /// the serializer from matching this type.
    /// </summary>
    [DataContract(Name = "TokenIDs", Namespace = "http://schemas.datacontract.org/2004/07/RoadWarriorServiceWCF")]
    public class TokenIDs {

        /// <summary>
        /// The three ids together identify a token; both TokenInfo and the NewStatus callback carry
        /// them.
        /// </summary>
        [DataMember]
        public string ProfileID { get; set; }

        [DataMember]
        public string CertificateID { get; set; }

        [DataMember]
        public string SystemID { get; set; }
    }

    [DataContract(Name = "TokenInfo", Namespace = "http://schemas.datacontract.org/2004/07/RoadWarriorServiceWCF")]
    public class TokenInfo {

        [DataMember]
        public TokenIDs IDs { get; set; }

        /// <summary>
        /// Certificates and keys travel as text, as PEM strings and an XML form of the key, so they
        /// serialize as plain string members.
        /// </summary>
        [DataMember]
        public string CaPEM { get; set; }

        [DataMember]
        public string CertPEM { get; set; }

        [DataMember]
        public string KeyPEM { get; set; }

        [DataMember]
        public string KeyXML { get; set; }

        [DataMember]
        public string AlgorithmsPath { get; set; }
    }

    [DataContract(Name = "ConnectionInfo", Namespace = "http://schemas.datacontract.org/2004/07/RoadWarriorServiceWCF")]
    public class ConnectionInfo {

        /// <summary>
        /// The timeouts and retry count are unsigned, so negative values cannot be sent, while both
        /// ports are strings rather than numbers.
        /// </summary>
        [DataMember]
        public uint ServerPollTimeout { get; set; }

        [DataMember]
        public uint MaxConnectionRetry { get; set; }

        [DataMember]
        public uint RetryWaitTimeout { get; set; }

        [DataMember]
        public string GatewayAddress { get; set; }

        [DataMember]
        public bool ProtocolIsTcp { get; set; }

        [DataMember]
        public string Port { get; set; }

        [DataMember]
        public bool ProxyIsEnabled { get; set; }

        [DataMember]
        public bool ProxyIsHttp { get; set; }

        [DataMember]
        public string ProxyAddress { get; set; }

        [DataMember]
        public string ProxyPort { get; set; }
    }

    [DataContract(Name = "AlgorithmInfo", Namespace = "http://schemas.datacontract.org/2004/07/RoadWarriorServiceWCF")]
    public class AlgorithmInfo {

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int KeyLength { get; set; }

        [DataMember]
        public bool CipherModeIsGCM { get; set; }

        [DataMember]
        public bool IsBuiltIn { get; set; }
    }

    [DataContract(Name = "ConnectionLog", Namespace = "http://schemas.datacontract.org/2004/07/RoadWarriorServiceWCF")]
    public class ConnectionLog {

        /// <summary>
        /// On the service side, ManagementInterface numbers log lines from 1 upward with an
        /// interlocked counter, one count per interface. LogTime is the line's Unix time converted
        /// to local time, or the time of parsing when the time field does not parse.
        /// </summary>
        [DataMember]
        public uint LogMsgSequence { get; set; }

        [DataMember]
        public DateTime LogTime { get; set; }

        /// <summary>
        /// Holds the whole log text, commas included.
        /// </summary>
        [DataMember]
        public string LogMsg { get; set; }
    }

    [DataContract(Name = "EventLogMsg", Namespace = "http://schemas.datacontract.org/2004/07/RoadWarriorServiceWCF")]
    public class EventLogMsg {

        [DataMember]
        public string ClassID { get; set; }

        [DataMember]
        public EventLogEntryType LogType { get; set; }

        [DataMember]
        public string FunctionID { get; set; }

        [DataMember]
        public string EventDescription { get; set; }
    }

    /// <summary>
    ///   The completion of an operation that answers a value, as the generated client raises it.
    /// </summary>
    public class ResultCompletedEventArgs<T> : System.ComponentModel.AsyncCompletedEventArgs {

        /// <summary>
        /// Filled by the generated client; only element 0 is ever read.
        /// </summary>
        private readonly object[] results;

        public ResultCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        public T Result {
            get {
                // Throws before the cast when the operation failed or was cancelled: a
                // TargetInvocationException wrapping the error, or an InvalidOperationException.
                base.RaiseExceptionIfNecessary();
                // For a value type T such as bool or int this unboxes, so element 0 must hold
                // exactly that type, e.g. a boxed int for ConnectionHuntCompletedEventArgs.
                return ((T)(this.results[0]));
            }
        }
    }

    /// <summary>
    /// Each of these subclasses names one operation and fixes T to the type that operation answers,
    /// bool here.
    /// </summary>
    public class RegisterForCallbacksCompletedEventArgs : ResultCompletedEventArgs<bool> {
        public RegisterForCallbacksCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { }
    }

    public class GetConnectingOrConnectedCompletedEventArgs : ResultCompletedEventArgs<bool> {
        public GetConnectingOrConnectedCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { }
    }

    public class GetTokenIDsCompletedEventArgs : ResultCompletedEventArgs<TokenIDs> {
        public GetTokenIDsCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { }
    }

    public class GetClientIPCompletedEventArgs : ResultCompletedEventArgs<string> {
        public GetClientIPCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { }
    }

    public class GetManagementIPCompletedEventArgs : ResultCompletedEventArgs<string> {
        public GetManagementIPCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { }
    }

    public class GetCipherIDLogCompletedEventArgs : ResultCompletedEventArgs<string> {
        public GetCipherIDLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { }
    }

    public class GetConnectionIndexCompletedEventArgs : ResultCompletedEventArgs<int> {
        public GetConnectionIndexCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { }
    }

    public class ConnectionHuntCompletedEventArgs : ResultCompletedEventArgs<int> {
        public ConnectionHuntCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { }
    }

    public class CloseConnectionCompletedEventArgs : ResultCompletedEventArgs<bool> {
        public CloseConnectionCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { }
    }

    /// <summary>
    /// The list comes back as element 0 like any other result, and a null there reads as null.
    /// </summary>
    public class GetConnectionErrorsCompletedEventArgs : ResultCompletedEventArgs<List<ConnectionErrorTypes>> {
        public GetConnectionErrorsCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { }
    }
}
