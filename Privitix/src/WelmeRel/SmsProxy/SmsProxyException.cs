/*
 * Abstract base for the SMS proxy exceptions; only subclasses can be thrown, and callers can catch
 * them all as this one type.
 */
using System;

namespace WelmeRel.SmsProxy
{
    using System;
    [Serializable]
    public abstract class SmsProxyException : System.Exception
    {
        public SmsProxyException(string strMessage, System.Exception exInner) : base(strMessage, exInner)
        {
        }
        public SmsProxyException(string strMessage) : base(strMessage)
        {
        }
    }
}
