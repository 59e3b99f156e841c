/*
 * Chooses an encoding for outgoing SMS text by trial. The text is encoded into PDUs, parsed back,
 * and an encoding is accepted only if the decoded result matches the input exactly. 7-bit is tried
 * first and UCS2 second, and if neither round-trips, an SmsEncodingException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Privitix.Sms.SmsLib;
using org.ajwcc.pduUtils.gsm3040;

using NLog;


namespace WelmeRel.SmsProxy
{
    public class SMSEncodingDetector
    {
        private static NLog.Logger m_nlog = NLog.LogManager.GetCurrentClassLogger();

        public Message.MessageEncodings GetOutgoingSMSMessageEncoding(string strMessage)
        {
            Message.MessageEncodings messageEncoding = Message.MessageEncodings.ENC7BIT;

            // For example, plain ASCII letters round-trip in 7-bit and keep ENC7BIT, while
            // characters the 7-bit alphabet cannot hold come back altered, so UCS2 is tried next.
            if (!CanUseEncodingForOutboundMessage(strMessage, Message.MessageEncodings.ENC7BIT)) {
                if (CanUseEncodingForOutboundMessage(strMessage, Message.MessageEncodings.ENCUCS2)) {
                    messageEncoding = Message.MessageEncodings.ENCUCS2;
                } else {
                    throw new SmsEncodingException(string.Format("Can not use 7Bit or UCS2 encoding for outgoing SMS message {0}", strMessage));
                }
            }
            return messageEncoding;
        }

        private bool CanUseEncodingForOutboundMessage(string strMessage, Message.MessageEncodings messageEncoding)
        {
            bool canSendMessageWithEncoding = false;
            try {
                OutboundMessage testSms = new OutboundMessage("12345", strMessage);
                testSms.Encoding = messageEncoding;
                // Long text may be split into several PDUs, so their decoded parts are joined in
                // order and the comparison covers the whole message.
                List<string> testSmsPdus = testSms.getPdus("123", 123);

                PduParser pduParser = new PduParser();

                string decodedText = "";
                foreach (String pdu in testSmsPdus) {
                    Pdu p = pduParser.parsePdu(pdu);
                    decodedText += p.DecodedText;
                }


                if (decodedText.Equals(strMessage)) {
                    canSendMessageWithEncoding = true;
                }
            }

            catch (Exception e) {
                // Any encoding or parsing exception is logged and counts as the encoding being
                // unusable, so the caller moves on to the next encoding instead of failing here.
                m_nlog.ErrorException(e.GetType().ToString(), e);
                m_nlog.Error("Error when encoding/decoding message {0} using message encoding {1}.", strMessage, Enum.GetName(typeof(Message.MessageEncodings), messageEncoding));
            }
            return canSendMessageWithEncoding;
        }
    }
}
