/*
 * Defines five exception types, each derived directly from Exception and marked serializable, that
 * carry only a message and an optional inner exception. Each has the same four constructors: none,
 * a message, a message with a cause, and a protected one for deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace BuddyData.PKI
{
    /// <summary>
    /// The certificate has expired.
    /// </summary>
    [Serializable]
    public class CertificateExpiredException : Exception
    {
        /// <summary>
        /// Without a message, Message falls back to the generic text supplied by Exception.
        /// </summary>
        public CertificateExpiredException()
        { }

        public CertificateExpiredException(string message) : base(message)
        { }

        /// <summary>
        /// Keeps the lower-level failure as InnerException, so its type and stack trace survive
        /// when it is wrapped.
        /// </summary>
        public CertificateExpiredException(string message, Exception innerException) : base(message, innerException)
        { }

        /// <summary>
        /// Deserialization calls this constructor; the Serializable attribute alone does not
        /// provide it for a subclass. Passing both arguments to the base restores Message and
        /// InnerException.
        /// </summary>
        protected CertificateExpiredException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        { }
    }

    /// <summary>
    /// No stored certificate signing request holds the certificate's public key.
    /// </summary>
    [Serializable]
    public class NoMatchingCSRException : Exception
    {
        public NoMatchingCSRException()
        { }

        public NoMatchingCSRException(string message) : base(message)
        { }

        public NoMatchingCSRException(string message, Exception innerException) : base(message, innerException)
        { }

        /// <summary>
        /// Protected, so only the runtime and derived classes can rebuild the exception from
        /// SerializationInfo.
        /// </summary>
        protected NoMatchingCSRException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        { }
    }

    /// <summary>
    /// The certificate lacks required attributes; the message lists them.
    /// </summary>
    [Serializable]
    public class CertificateAttributeException : Exception
    {
        public CertificateAttributeException()
        { }

        public CertificateAttributeException(string message) : base(message)
        { }

        /// <summary>
        /// Used when the missing attributes are found while another exception is being handled.
        /// </summary>
        public CertificateAttributeException(string message, Exception innerException) : base(message, innerException)
        { }

        protected CertificateAttributeException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        { }
    }

    /// <summary>
    /// The certificate subject cannot be read or has no common name.
    /// </summary>
    [Serializable]
    public class CertificateSubjectException : Exception
    {
        public CertificateSubjectException()
        { }

        public CertificateSubjectException(string message) : base(message)
        { }

        public CertificateSubjectException(string message, Exception innerException) : base(message, innerException)
        { }

        /// <summary>
        /// If a field is ever added to a type here, this constructor and GetObjectData must handle
        /// it, or the field is lost after a round trip.
        /// </summary>
        protected CertificateSubjectException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        { }
    }

    /// <summary>
    /// The private key type (RSA or EC) differs from the certificate's key type.
    /// </summary>
    [Serializable]
    public class AlgSignTypeMismatch : Exception
    {
        public AlgSignTypeMismatch()
        { }

        public AlgSignTypeMismatch(string message) : base(message)
        { }

        public AlgSignTypeMismatch(string message, Exception innerException) : base(message, innerException)
        { }

        /// <summary>
        /// Same deserialization constructor as the other four types.
        /// </summary>
        protected AlgSignTypeMismatch(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        { }
    }
}
