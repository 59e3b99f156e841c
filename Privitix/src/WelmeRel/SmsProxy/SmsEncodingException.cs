/*
 * A concrete SmsProxyException subtype; both constructors forward the message, and optionally an
 * inner exception, to the base.
 */
using System;

namespace WelmeRel.SmsProxy
{
    using System;
    [Serializable]
    public class SmsEncodingException : SmsProxyException
    {
        public SmsEncodingException(string strMessage, System.Exception exInner) : base(strMessage, exInner)
        {
        }
        public SmsEncodingException(string strMessage) : base(strMessage)
        {
        }
    }
}
