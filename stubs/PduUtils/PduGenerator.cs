// Stand-in for the generator of the third-party pduUtils GSM 03.40 library (no registry serves
// it). Written from GSM 03.40 9.2.2 and 03.38: writes SMS-SUBMIT (and SMS-DELIVER) PDUs in upper-case
// hex with the leading SMSC information, split into concatenated parts when the payload does not
// fit one message (160 septets, 140 octets or 70 UCS2 characters).
using System;
using System.Collections.Generic;
using System.Text;
using org.ajwcc.pduUtils.gsm3040.ie;

namespace org.ajwcc.pduUtils.gsm3040
{
    public class PduGenerator
    {
        private const int MaxUserDataOctets = 140;

        /// <summary>
        /// The PDUs for the message: one when the payload fits, else concatenated parts numbered
        /// 1..n with reference mpRefNo (the pdu then has TP-UDHI set).
        /// </summary>
        public List<string> generatePduList(Pdu pdu, int mpRefNo)
        {
            int encoding = pdu.DcsEncoding;
            List<sbyte[]> units = payloadUnits(pdu, encoding);
            int baseUdh = udhOctets(pdu.InformationElements);

            List<string> pdus = new List<string>();
            if (total(units) <= capacity(encoding, baseUdh))
            {
                pdus.Add(generatePdu(pdu, new List<InformationElement>(pdu.InformationElements), units, encoding));
                return pdus;
            }

            List<InformationElement> withConcat = new List<InformationElement>(pdu.InformationElements);
            withConcat.Add(InformationElementFactory.generateConcatInfo(mpRefNo, 1, 1));
            int partCapacity = capacity(encoding, udhOctets(withConcat));

            List<List<sbyte[]>> parts = new List<List<sbyte[]>>();
            List<sbyte[]> part = new List<sbyte[]>();
            int size = 0;
            foreach (sbyte[] unit in units)
            {
                if (size + unit.Length > partCapacity)
                {
                    parts.Add(part);
                    part = new List<sbyte[]>();
                    size = 0;
                }
                part.Add(unit);
                size += unit.Length;
            }
            parts.Add(part);

            pdu.FirstOctet |= 0x40;
            for (int i = 0; i < parts.Count; i++)
            {
                List<InformationElement> ies = new List<InformationElement>(pdu.InformationElements);
                ies.Add(InformationElementFactory.generateConcatInfo(mpRefNo, parts.Count, i + 1));
                pdus.Add(generatePdu(pdu, ies, parts[i], encoding));
            }
            return pdus;
        }

        // The payload as indivisible units: septets of one character (an escape with its character),
        // the two or four octets of one UTF-16 character, or single octets for 8-bit data.
        private static List<sbyte[]> payloadUnits(Pdu pdu, int encoding)
        {
            List<sbyte[]> units = new List<sbyte[]>();
            string text = pdu.DecodedText ?? "";
            if (encoding == PduUtils.DCS_ENCODING_7BIT)
            {
                foreach (int[] septets in PduUtils.stringToSeptetUnits(text))
                {
                    sbyte[] unit = new sbyte[septets.Length];
                    for (int i = 0; i < septets.Length; i++)
                        unit[i] = (sbyte)septets[i];
                    units.Add(unit);
                }
            }
            else if (encoding == PduUtils.DCS_ENCODING_UCS2)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    int count = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;
                    units.Add(PduUtils.toSBytes(Encoding.BigEndianUnicode.GetBytes(text.Substring(i, count))));
                    i += count - 1;
                }
            }
            else
            {
                sbyte[] bytes = pdu.DataBytes ?? PduUtils.toSBytes(Encoding.GetEncoding("ISO-8859-1").GetBytes(text));
                foreach (sbyte b in bytes)
                    units.Add(new sbyte[] { b });
            }
            return units;
        }

        private static int total(List<sbyte[]> units)
        {
            int n = 0;
            foreach (sbyte[] unit in units)
                n += unit.Length;
            return n;
        }

        private static int udhOctets(IList<InformationElement> ies)
        {
            if (ies.Count == 0)
                return 0;
            int n = 1;
            foreach (InformationElement ie in ies)
                n += ie.Length;
            return n;
        }

        // Septets (7-bit) or octets left for the payload after a header of udh octets.
        private static int capacity(int encoding, int udh)
        {
            if (encoding == PduUtils.DCS_ENCODING_7BIT)
                return (MaxUserDataOctets * 8 - udh * 8 - PduUtils.fillBitsFor(udh)) / 7;
            int octets = MaxUserDataOctets - udh;
            return encoding == PduUtils.DCS_ENCODING_UCS2 ? octets & ~1 : octets;
        }

        private static string generatePdu(Pdu pdu, List<InformationElement> ies, List<sbyte[]> units, int encoding)
        {
            List<sbyte> o = new List<sbyte>();
            string smsc = pdu.SmscAddress ?? "";
            if (smsc.Length == 0)
                o.Add(0);
            else
            {
                string digits = smsc.TrimStart('+');
                int type = pdu.SmscAddressType != 0 ? pdu.SmscAddressType : PduUtils.getAddressTypeFor(smsc);
                o.Add((sbyte)(1 + (digits.Length + 1) / 2));
                o.Add((sbyte)type);
                o.AddRange(PduUtils.digitsToSemiOctets(digits));
            }

            int firstOctet = (pdu.FirstOctet & ~0x40) | (ies.Count > 0 ? 0x40 : 0);
            SmsSubmitPdu submit = pdu as SmsSubmitPdu;
            if (submit != null)
            {
                firstOctet = (firstOctet & ~0x18) | (submit.ValidityPeriod >= 0 ? 0x10 : 0);
                o.Add((sbyte)firstOctet);
                o.Add((sbyte)submit.MessageReference);
            }
            else
                o.Add((sbyte)firstOctet);

            writeAddress(o, pdu.Address ?? "", pdu.AddressType);
            o.Add((sbyte)pdu.ProtocolIdentifier);
            o.Add((sbyte)pdu.DataCodingScheme);
            if (submit != null)
            {
                if (submit.ValidityPeriod >= 0)
                    o.Add((sbyte)PduUtils.validityPeriodOctetFor(submit.ValidityPeriod));
            }
            else
                o.AddRange(PduUtils.writeTimestamp(pdu.Timestamp ?? DateTime.Now));

            List<sbyte> udh = new List<sbyte>();
            if (ies.Count > 0)
            {
                udh.Add((sbyte)(udhOctets(ies) - 1));
                foreach (InformationElement ie in ies)
                {
                    udh.Add((sbyte)ie.Identifier);
                    udh.Add((sbyte)ie.Data.Length);
                    udh.AddRange(ie.Data);
                }
            }
            List<sbyte> payload = new List<sbyte>();
            foreach (sbyte[] unit in units)
                payload.AddRange(unit);

            if (encoding == PduUtils.DCS_ENCODING_7BIT)
            {
                int fill = PduUtils.fillBitsFor(udh.Count);
                int[] septets = new int[payload.Count];
                for (int i = 0; i < septets.Length; i++)
                    septets[i] = payload[i];
                o.Add((sbyte)((udh.Count * 8 + fill) / 7 + septets.Length));
                o.AddRange(udh);
                o.AddRange(PduUtils.packSeptets(septets, fill));
            }
            else
            {
                o.Add((sbyte)(udh.Count + payload.Count));
                o.AddRange(udh);
                o.AddRange(payload);
            }
            return PduUtils.bytesToPdu(o.ToArray());
        }

        private static void writeAddress(List<sbyte> o, string address, int addressType)
        {
            int type = PduUtils.getAddressTypeFor(address);
            if (type == PduUtils.ADDRESS_TYPE_NATIONAL && addressType != 0)
                type = addressType;
            if (type == PduUtils.ADDRESS_TYPE_ALPHANUMERIC)
            {
                List<int> septets = new List<int>();
                foreach (int[] unit in PduUtils.stringToSeptetUnits(address))
                    septets.AddRange(unit);
                sbyte[] packed = PduUtils.packSeptets(septets.ToArray(), 0);
                o.Add((sbyte)((septets.Count * 7 + 3) / 4));
                o.Add((sbyte)type);
                o.AddRange(packed);
            }
            else
            {
                string digits = address.TrimStart('+');
                o.Add((sbyte)digits.Length);
                o.Add((sbyte)type);
                o.AddRange(PduUtils.digitsToSemiOctets(digits));
            }
        }
    }
}
