/*
 * Defines a GateException hierarchy for the client: a base type with a message and an optional
 * inner exception, and several subtypes that callers can catch separately. GateCommandException
 * also carries a code string supplied by whoever throws it. The types marked Serializable add the
 * (SerializationInfo, StreamingContext) constructor so the runtime can rebuild them from
 * serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace WelmeRel.Client
{
    [Serializable]
    public class GateException : Exception, ISerializable
    {
        public GateException(string strMessage) : base(strMessage) {}
        public GateException(string strMessage, Exception exInner) : base(strMessage, exInner) {}
        // This constructor is needed for serialization.
        public GateException(SerializationInfo info, StreamingContext context) 
            : base(info, context) { }
        /// <summary>
        /// Explicit ISerializable implementation that only delegates to Exception.GetObjectData, so
        /// no fields beyond the base exception's are written.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
    public class GateParseException : GateException
    {
        public GateParseException(string strMessage) : base(strMessage) {}
        public GateParseException(string strMessage, Exception exInner ) : base(strMessage, exInner) {}
    }
    /// <summary>
    /// This exception is specific for connection create problems
    /// </summary>
    [Serializable]
    public class GateConnectException : GateException, ISerializable
    {
        public GateConnectException(string strMessage, Exception exInner) : base(strMessage, exInner) {}
        public GateConnectException(string strMessage) : base(strMessage) { }
        // This constructor is needed for serialization.
        public GateConnectException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
        /// <summary>
        /// Delegates to the base in the same way, writing only the inherited exception data.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
    /// <summary>
    /// Apart from the serialization constructor it takes only a message, so no inner exception can
    /// be attached.
    /// </summary>
    [Serializable]
    public class GateAuthenticationException : GateException
    {
        public GateAuthenticationException(string strMessage) : base(strMessage) {}
        // This constructor is needed for serialization.
        public GateAuthenticationException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
    [Serializable]
    public class GateDisconnectedException : GateException
    {
        public GateDisconnectedException(string strMessage) : base(strMessage) { }
        public GateDisconnectedException(string strMessage, Exception exInner) : base(strMessage, exInner) { }
        // This constructor is needed for serialization.
        public GateDisconnectedException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
    /// <summary>
    /// Like the authentication type, it has no constructor that accepts an inner exception.
    /// </summary>
    [Serializable]
    public class GateNoResponseException : GateException
    {
        public GateNoResponseException(string strMessage) : base(strMessage) { }
        // This constructor is needed for serialization.
        public GateNoResponseException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
    public class GateCommandException : GateException
    {
        /// <summary>
        /// The initializer is always replaced by the constructor, so Code returns whatever the
        /// thrower passed, null included.
        /// </summary>
        private string m_strCode = null;
        public GateCommandException(string strCode, string strMessage)
            : base(strMessage)
        {
            m_strCode = strCode;
        }
        public string Code
        {
            get { return m_strCode; }
        }
    }
}
