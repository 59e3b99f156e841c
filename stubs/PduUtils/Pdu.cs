// Stand-in for the PDU classes of the third-party pduUtils GSM 03.40 library (no registry serves
// it). Written from GSM 03.40 and from the callers in Privitix.Sms.SmsLib: a PDU as fields
// (SMSC, first octet, address, PID, DCS, timestamps, user data header and user data).
using System;
using System.Collections.Generic;
using System.Text;
using org.ajwcc.pduUtils.gsm3040.ie;

namespace org.ajwcc.pduUtils.gsm3040
{
    public class Pdu
    {
        private readonly List<InformationElement> informationElements = new List<InformationElement>();
        private string decodedText;
        private sbyte[] dataBytes;

        // SMSC information, as the modem puts it in front of the TPDU.
        public int SmscInfoLength { get; set; }
        public int SmscAddressType { get; set; }
        public string SmscAddress { get; set; }

        /// <summary>The first octet of the TPDU (TP-MTI, TP-UDHI and the type's other flags).</summary>
        public int FirstOctet { get; set; }

        /// <summary>TP-MTI: 0 SMS-DELIVER, 1 SMS-SUBMIT, 2 SMS-STATUS-REPORT.</summary>
        public int TpMti { get { return FirstOctet & 0x03; } }

        /// <summary>Originator (DELIVER), destination (SUBMIT) or recipient (STATUS-REPORT); "+" in front when international.</summary>
        public string Address { get; set; }
        public int AddressType { get; set; }

        public int ProtocolIdentifier { get; set; }
        public int DataCodingScheme { get; set; }

        /// <summary>TP-SCTS: when the service centre received the message, as local time of this machine; null when the PDU has none.</summary>
        public DateTime? Timestamp { get; set; }

        /// <summary>The user data header's elements (concatenation, ports, others kept as they are).</summary>
        public IList<InformationElement> InformationElements { get { return informationElements; } }

        public bool hasTpUdhi()
        {
            return (FirstOctet & 0x40) != 0 || informationElements.Count > 0;
        }

        public void addInformationElement(InformationElement ie)
        {
            informationElements.Add(ie);
        }

        public InformationElement getInformationElement(int identifier)
        {
            foreach (InformationElement ie in informationElements)
                if (ie.Identifier == identifier)
                    return ie;
            return null;
        }

        /// <summary>The user data header as it is written in the PDU (UDHL octet and elements); null without one.</summary>
        public sbyte[] UDHData
        {
            get
            {
                if (informationElements.Count == 0)
                    return null;
                List<sbyte> udh = new List<sbyte>();
                udh.Add(0);
                foreach (InformationElement ie in informationElements)
                {
                    udh.Add((sbyte)ie.Identifier);
                    udh.Add((sbyte)ie.Data.Length);
                    udh.AddRange(ie.Data);
                }
                udh[0] = (sbyte)(udh.Count - 1);
                return udh.ToArray();
            }
        }

        /// <summary>The user data octets after the header, as they are in the PDU (packed septets for 7-bit).</summary>
        public sbyte[] UserDataAsBytes { get; set; }

        /// <summary>TP-UDL as read from the PDU: septets for 7-bit, octets otherwise (header included).</summary>
        public int UDLength { get; set; }

        /// <summary>The message text; set it to give a SUBMIT/DELIVER its text payload.</summary>
        public string DecodedText
        {
            get { return decodedText; }
            set { decodedText = value; dataBytes = null; }
        }

        /// <summary>The payload octets of an 8-bit message (header excluded); set it to give a binary payload.</summary>
        public sbyte[] DataBytes
        {
            get { return dataBytes; }
            set { dataBytes = value; decodedText = null; }
        }

        /// <summary>True when the 7-bit text ended in an escape (0x1B) whose extension character is in the next part.</summary>
        public bool EndsWithMultiChar { get; set; }

        /// <summary>The alphabet the DCS gives: PduUtils.DCS_ENCODING_7BIT, _8BIT or _UCS2.</summary>
        public int DcsEncoding { get { return PduUtils.extractDcsEncoding(DataCodingScheme); } }

        /// <summary>The message class the DCS gives: 0 flash, 1 ME, 2 SIM, 3 TE, -1 none.</summary>
        public int DcsMessageClass { get { return PduUtils.extractDcsClass(DataCodingScheme); } }

        /// <summary>True for an 8-bit (data) message.</summary>
        public bool Binary { get { return DcsEncoding == PduUtils.DCS_ENCODING_8BIT; } }

        private ConcatInformationElement Concat { get { return Find<ConcatInformationElement>(); } }

        private PortInformationElement Ports { get { return Find<PortInformationElement>(); } }

        /// <summary>The first information element of the given kind, or null.</summary>
        private T Find<T>() where T : InformationElement
        {
            foreach (InformationElement ie in informationElements)
                if (ie is T)
                    return (T)ie;
            return null;
        }

        public bool IsConcatMessage { get { return Concat != null; } }
        /// <summary>Concatenation reference; 0 when the message is a single part.</summary>
        public int MpRefNo { get { return Concat == null ? 0 : Concat.MpRefNo; } }
        /// <summary>Total number of parts; 0 when the message is a single part.</summary>
        public int MpMaxNo { get { return Concat == null ? 0 : Concat.MpMaxNo; } }
        /// <summary>Part number, 1-based; 0 when the message is a single part.</summary>
        public int MpSeqNo { get { return Concat == null ? 0 : Concat.MpSeqNo; } }

        public bool IsPortedMessage { get { return Ports != null; } }
        /// <summary>Source port; -1 without port addressing.</summary>
        public int SrcPort { get { return Ports == null ? -1 : Ports.SrcPort; } }
        /// <summary>Destination port; -1 without port addressing.</summary>
        public int DestPort { get { return Ports == null ? -1 : Ports.DestPort; } }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(GetType().Name).Append(" (first octet ").Append(FirstOctet.ToString("X2")).Append(")\n");
            sb.Append("SMSC: ").Append(SmscAddress).Append('\n');
            sb.Append("Address: ").Append(Address).Append(" (type ").Append(AddressType.ToString("X2")).Append(")\n");
            sb.Append("PID: ").Append(ProtocolIdentifier.ToString("X2")).Append(" DCS: ").Append(DataCodingScheme.ToString("X2")).Append('\n');
            if (Timestamp.HasValue)
                sb.Append("Timestamp: ").Append(Timestamp.Value.ToString("yyyy-MM-dd HH:mm:ss")).Append('\n');
            foreach (InformationElement ie in informationElements)
                sb.Append(ie).Append('\n');
            if (Binary)
                sb.Append("Data: ").Append(dataBytes == null ? "" : PduUtils.bytesToPdu(dataBytes)).Append('\n');
            else
                sb.Append("Text: ").Append(decodedText).Append('\n');
            return sb.ToString();
        }
    }

    public class SmsDeliveryPdu : Pdu
    {
    }

    public class SmsSubmitPdu : Pdu
    {
        public int MessageReference { get; set; }
        /// <summary>Relative validity period in hours; -1 when none is sent.</summary>
        public int ValidityPeriod { get; set; }
    }

    public class SmsStatusReportPdu : Pdu
    {
        public int MessageReference { get; set; }
        /// <summary>TP-DT: when the message was delivered (or the status last changed).</summary>
        public DateTime? DischargeTime { get; set; }
        /// <summary>TP-ST, GSM 03.40 9.2.3.15.</summary>
        public int Status { get; set; }
    }

    public static class PduFactory
    {
        /// <summary>An SMS-SUBMIT with no validity period and no status report.</summary>
        public static SmsSubmitPdu newSmsSubmitPdu()
        {
            return newSmsSubmitPdu(0x01);
        }

        /// <summary>An SMS-SUBMIT with the given first-octet flags (TP-MTI is forced to SUBMIT).</summary>
        public static SmsSubmitPdu newSmsSubmitPdu(int firstOctet)
        {
            SmsSubmitPdu pdu = new SmsSubmitPdu();
            pdu.FirstOctet = (firstOctet & ~0x03) | 0x01;
            pdu.ValidityPeriod = -1;
            pdu.SmscAddress = "";
            return pdu;
        }

        /// <summary>An SMS-DELIVER (no more messages to send flag set, as a single message has).</summary>
        public static SmsDeliveryPdu newSmsDeliveryPdu()
        {
            SmsDeliveryPdu pdu = new SmsDeliveryPdu();
            pdu.FirstOctet = 0x04;
            pdu.SmscAddress = "";
            return pdu;
        }
    }
}
