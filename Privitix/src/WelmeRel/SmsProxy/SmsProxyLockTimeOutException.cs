/*
 * A concrete SmsProxyException subtype that callers can catch separately; both constructors
 * forward the message, and optionally an inner exception, to the base.
 */
using System;

namespace WelmeRel.SmsProxy
{
    using System;
    [Serializable]
    public class SmsProxyLockTimeOutException : SmsProxyException
    {
        public SmsProxyLockTimeOutException(string strMessage, System.Exception exInner)
            : base(strMessage, exInner)
        {
        }
        public SmsProxyLockTimeOutException(string strMessage)
            : base(strMessage)
        {
        }
    }
}
