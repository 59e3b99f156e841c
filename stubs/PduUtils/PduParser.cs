// Stand-in for the parser of the third-party pduUtils GSM 03.40 library (no registry serves it).
// Written from GSM 03.40 9.2.2: reads SMS-DELIVER, SMS-SUBMIT and SMS-STATUS-REPORT PDUs given in
// hex with the leading SMSC information, as modems list them.
using System;
using System.Text;
using org.ajwcc.pduUtils.gsm3040.ie;

namespace org.ajwcc.pduUtils.gsm3040
{
    public class PduParser
    {
        private sbyte[] data;
        private int pos;

        /// <summary>Parses a PDU; an unknown message type gives a plain Pdu with the SMSC and first octet only.</summary>
        public Pdu parsePdu(string hexPdu)
        {
            data = PduUtils.pduToBytes(hexPdu.Trim());
            pos = 0;

            int smscInfoLength = next();
            int smscType = 0;
            string smscAddress = "";
            if (smscInfoLength > 0)
            {
                smscType = next();
                smscAddress = PduUtils.semiOctetsToDigits(data, pos, smscInfoLength - 1, int.MaxValue);
                if (smscType == PduUtils.ADDRESS_TYPE_INTERNATIONAL)
                    smscAddress = "+" + smscAddress;
                pos += smscInfoLength - 1;
            }

            int firstOctet = next();
            Pdu pdu;
            switch (firstOctet & 0x03)
            {
                case 0: pdu = new SmsDeliveryPdu(); break;
                case 1: pdu = new SmsSubmitPdu(); break;
                case 2: pdu = new SmsStatusReportPdu(); break;
                default: pdu = new Pdu(); break;
            }
            pdu.SmscInfoLength = smscInfoLength;
            pdu.SmscAddressType = smscType;
            pdu.SmscAddress = smscAddress;
            pdu.FirstOctet = firstOctet;

            if (pdu is SmsDeliveryPdu)
            {
                readAddress(pdu);
                pdu.ProtocolIdentifier = next();
                pdu.DataCodingScheme = next();
                pdu.Timestamp = readTimestamp();
                readUserData(pdu);
            }
            else if (pdu is SmsSubmitPdu)
            {
                SmsSubmitPdu submit = (SmsSubmitPdu)pdu;
                submit.MessageReference = next();
                readAddress(pdu);
                pdu.ProtocolIdentifier = next();
                pdu.DataCodingScheme = next();
                submit.ValidityPeriod = -1;
                switch (firstOctet & 0x18)
                {
                    case 0x10: submit.ValidityPeriod = hoursOf(next()); break;
                    case 0x08: pos += 7; break; // enhanced format: skipped
                    case 0x18: pos += 7; break; // absolute format: skipped
                }
                readUserData(pdu);
            }
            else if (pdu is SmsStatusReportPdu)
            {
                SmsStatusReportPdu report = (SmsStatusReportPdu)pdu;
                report.MessageReference = next();
                readAddress(pdu);
                pdu.Timestamp = readTimestamp();
                report.DischargeTime = readTimestamp();
                report.Status = next();
                if (pos < data.Length)
                {
                    // optional TP-PI and the fields it announces
                    int pi = next();
                    if ((pi & 0x01) != 0 && pos < data.Length)
                        pdu.ProtocolIdentifier = next();
                    if ((pi & 0x02) != 0 && pos < data.Length)
                        pdu.DataCodingScheme = next();
                    if ((pi & 0x04) != 0 && pos < data.Length)
                        readUserData(pdu);
                }
            }
            return pdu;
        }

        private int next()
        {
            return data[pos++] & 0xFF;
        }

        private DateTime? readTimestamp()
        {
            DateTime? time = PduUtils.readTimestamp(data, pos);
            pos += 7;
            return time;
        }

        private void readAddress(Pdu pdu)
        {
            int length = next();
            int type = next();
            int octets = (length + 1) / 2;
            pdu.AddressType = type;
            if ((type & 0x70) == 0x50)
            {
                // alphanumeric: length counts semi-octets of packed septets
                bool dangling;
                pdu.Address = PduUtils.septetsToString(PduUtils.unpackSeptets(data, pos, length * 4 / 7, 0), out dangling);
            }
            else
            {
                string digits = PduUtils.semiOctetsToDigits(data, pos, octets, length);
                pdu.Address = (type & 0x70) == 0x10 ? "+" + digits : digits;
            }
            pos += octets;
        }

        private void readUserData(Pdu pdu)
        {
            int udl = next();
            int encoding = pdu.DcsEncoding;
            int udOctets = encoding == PduUtils.DCS_ENCODING_7BIT ? (udl * 7 + 7) / 8 : udl;
            udOctets = Math.Min(udOctets, data.Length - pos);
            pdu.UDLength = udl;
            int start = pos;
            int udhOctets = 0;
            if ((pdu.FirstOctet & 0x40) != 0 && udOctets > 0)
            {
                int udhl = next();
                udhOctets = udhl + 1;
                int end = start + udhOctets;
                while (pos + 2 <= end)
                {
                    int iei = next();
                    int ieLength = next();
                    sbyte[] ieData = new sbyte[Math.Min(ieLength, end - pos)];
                    Array.Copy(data, pos, ieData, 0, ieData.Length);
                    pos += ieLength;
                    pdu.addInformationElement(InformationElementFactory.createInformationElement(iei, ieData));
                }
                pos = end;
            }
            sbyte[] payload = new sbyte[Math.Max(udOctets - udhOctets, 0)];
            Array.Copy(data, start + udhOctets, payload, 0, payload.Length);
            pdu.UserDataAsBytes = payload;

            if (encoding == PduUtils.DCS_ENCODING_7BIT)
            {
                int fill = PduUtils.fillBitsFor(udhOctets);
                int headerSeptets = (udhOctets * 8 + fill) / 7;
                bool dangling;
                pdu.DecodedText = PduUtils.septetsToString(
                    PduUtils.unpackSeptets(data, start + udhOctets, Math.Max(udl - headerSeptets, 0), fill), out dangling);
                pdu.EndsWithMultiChar = dangling;
            }
            else if (encoding == PduUtils.DCS_ENCODING_UCS2)
                pdu.DecodedText = Encoding.BigEndianUnicode.GetString(PduUtils.toBytes(payload));
            else
                pdu.DataBytes = payload;
            pos = start + udOctets;
        }

        private static int hoursOf(int vp)
        {
            if (vp <= 143)
                return (vp + 1) * 5 / 60;
            if (vp <= 167)
                return 12 + (vp - 143) / 2;
            if (vp <= 196)
                return (vp - 166) * 24;
            return (vp - 192) * 168;
        }
    }
}
