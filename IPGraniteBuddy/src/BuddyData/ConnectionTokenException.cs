using System;
using System.Runtime.Serialization;

namespace BuddyData
{
    /// <summary>
    /// No connection token can be made: the certificate does not hold the profile.
    /// </summary>
    [Serializable]
    public class ConnectionTokenException : Exception
    {
        public ConnectionTokenException()
        { }

        public ConnectionTokenException(string message) : base(message)
        { }

        public ConnectionTokenException(string message, Exception innerException) : base(message, innerException)
        { }

        /// <summary>
        /// Lets this [Serializable] exception be rebuilt from serialized data; keep it alongside
        /// the attribute.
        /// </summary>
        protected ConnectionTokenException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        { }
    }
}
