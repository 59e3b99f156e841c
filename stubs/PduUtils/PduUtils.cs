// Stand-in for the helpers of the third-party pduUtils GSM 03.40 library (no registry serves it).
// Written from GSM 03.38 (default alphabet and its extension table, septet packing, data coding
// scheme) and GSM 03.40 (addresses, timestamps, validity period).
using System;
using System.Collections.Generic;
using System.Text;

namespace org.ajwcc.pduUtils.gsm3040
{
    public static class PduUtils
    {
        public const int DCS_ENCODING_7BIT = 0x00;
        public const int DCS_ENCODING_8BIT = 0x04;
        public const int DCS_ENCODING_UCS2 = 0x08;

        public const int ADDRESS_TYPE_INTERNATIONAL = 0x91;
        public const int ADDRESS_TYPE_NATIONAL = 0x81;
        public const int ADDRESS_TYPE_ALPHANUMERIC = 0xD0;

        public const int ESCAPE = 0x1B;

        // GSM 03.38 default alphabet, indexed by septet; 0x1B is the escape to the extension table.
        private const string DefaultAlphabet =
            "@£$¥èéùìòÇ\nØø\rÅå" +
            "Δ_ΦΓΛΩΠΨΣΘΞ\u001BÆæßÉ" +
            " !\"#¤%&'()*+,-./" +
            "0123456789:;<=>?" +
            "¡ABCDEFGHIJKLMNO" +
            "PQRSTUVWXYZÄÖÑÜ§" +
            "¿abcdefghijklmno" +
            "pqrstuvwxyzäöñüà";

        // GSM 03.38 extension table: septet after the escape -> character.
        private static readonly Dictionary<int, char> Extension = new Dictionary<int, char>
        {
            { 0x0A, '\f' }, { 0x14, '^' }, { 0x28, '{' }, { 0x29, '}' }, { 0x2F, '\\' },
            { 0x3C, '[' }, { 0x3D, '~' }, { 0x3E, ']' }, { 0x40, '|' }, { 0x65, '€' }
        };

        private const int UnknownSeptet = 0x3F; // '?'

        public static string bytesToPdu(sbyte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (sbyte b in bytes)
                sb.Append((b & 0xFF).ToString("X2"));
            return sb.ToString();
        }

        public static sbyte[] toSBytes(byte[] bytes)
        {
            sbyte[] result = new sbyte[bytes.Length];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            return result;
        }

        public static byte[] toBytes(sbyte[] bytes)
        {
            byte[] result = new byte[bytes.Length];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            return result;
        }

        public static sbyte[] pduToBytes(string hex)
        {
            sbyte[] bytes = new sbyte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (sbyte)Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        /// <summary>Type of number for an address: international when it starts with '+', national when all digits, else alphanumeric.</summary>
        public static int getAddressTypeFor(string address)
        {
            if (address.StartsWith("+"))
                return ADDRESS_TYPE_INTERNATIONAL;
            foreach (char c in address)
                if (c < '0' || c > '9')
                    return ADDRESS_TYPE_ALPHANUMERIC;
            return ADDRESS_TYPE_NATIONAL;
        }

        /// <summary>
        /// The extension-table character at the septet where the default alphabet has c: what c stands
        /// for when it follows an escape left at the end of the previous part. c itself when the
        /// extension table has nothing there (GSM 03.38 shows the default character then).
        /// </summary>
        public static string getMultiCharFor(char c)
        {
            int septet = DefaultAlphabet.IndexOf(c);
            char ext;
            if (septet >= 0 && Extension.TryGetValue(septet, out ext))
                return ext.ToString();
            return c.ToString();
        }

        /// <summary>True when every character has a septet in the default alphabet or its extension table.</summary>
        public static bool isGsm7bitText(string text)
        {
            foreach (char c in text)
                if (c == '\u001B' || (DefaultAlphabet.IndexOf(c) < 0 && !Extension.ContainsValue(c)))
                    return false;
            return true;
        }

        /// <summary>
        /// The septets of a text, one list per character (two septets for an extension character), so
        /// a split never separates an escape from its character. Unknown characters become '?'.
        /// </summary>
        public static List<int[]> stringToSeptetUnits(string text)
        {
            List<int[]> units = new List<int[]>();
            foreach (char c in text)
            {
                int septet = c == '\u001B' ? -1 : DefaultAlphabet.IndexOf(c);
                if (septet >= 0)
                {
                    units.Add(new int[] { septet });
                    continue;
                }
                int code = -1;
                foreach (KeyValuePair<int, char> e in Extension)
                    if (e.Value == c)
                        code = e.Key;
                units.Add(code >= 0 ? new int[] { ESCAPE, code } : new int[] { UnknownSeptet });
            }
            return units;
        }

        /// <summary>Decodes septets; endsWithEscape tells that the last septet was a lone escape (left out of the text).</summary>
        public static string septetsToString(int[] septets, out bool endsWithEscape)
        {
            StringBuilder sb = new StringBuilder(septets.Length);
            endsWithEscape = false;
            for (int i = 0; i < septets.Length; i++)
            {
                if (septets[i] == ESCAPE)
                {
                    if (i + 1 == septets.Length)
                    {
                        endsWithEscape = true;
                        break;
                    }
                    char ext;
                    int next = septets[++i];
                    sb.Append(Extension.TryGetValue(next, out ext) ? ext : next == ESCAPE ? ' ' : DefaultAlphabet[next]);
                }
                else
                    sb.Append(DefaultAlphabet[septets[i]]);
            }
            return sb.ToString();
        }

        /// <summary>Packs septets into octets, starting after fillBits padding bits (GSM 03.38 6.1.2.1).</summary>
        public static sbyte[] packSeptets(int[] septets, int fillBits)
        {
            byte[] packed = new byte[(fillBits + septets.Length * 7 + 7) / 8];
            for (int i = 0; i < septets.Length; i++)
            {
                int bit = fillBits + i * 7;
                int value = (septets[i] & 0x7F) << (bit % 8);
                packed[bit / 8] |= (byte)value;
                if (value > 0xFF)
                    packed[bit / 8 + 1] |= (byte)(value >> 8);
            }
            return toSBytes(packed);
        }

        public static int[] unpackSeptets(sbyte[] data, int offset, int count, int fillBits)
        {
            int[] septets = new int[count];
            for (int i = 0; i < count; i++)
            {
                int bit = fillBits + i * 7;
                int index = offset + bit / 8;
                int value = data[index] & 0xFF;
                if (index + 1 < data.Length)
                    value |= (data[index + 1] & 0xFF) << 8;
                septets[i] = (value >> (bit % 8)) & 0x7F;
            }
            return septets;
        }

        /// <summary>Fill bits that put the first septet after a user data header of udhOctets octets on a septet boundary.</summary>
        public static int fillBitsFor(int udhOctets)
        {
            return (7 - (udhOctets * 8) % 7) % 7;
        }

        /// <summary>The alphabet of a data coding scheme (GSM 03.38 4): DCS_ENCODING_7BIT, _8BIT or _UCS2.</summary>
        public static int extractDcsEncoding(int dcs)
        {
            int group = dcs & 0xF0;
            if ((dcs & 0xC0) == 0x00 || (dcs & 0xC0) == 0x40)
            {
                // general data coding; reserved alphabet 11 is read as the default alphabet
                int alphabet = dcs & 0x0C;
                return alphabet == 0x0C ? DCS_ENCODING_7BIT : alphabet;
            }
            if (group == 0xE0)
                return DCS_ENCODING_UCS2;
            if (group == 0xF0)
                return (dcs & 0x04) != 0 ? DCS_ENCODING_8BIT : DCS_ENCODING_7BIT;
            return DCS_ENCODING_7BIT;
        }

        /// <summary>The message class of a data coding scheme: 0..3, or -1 when it gives none.</summary>
        public static int extractDcsClass(int dcs)
        {
            if ((dcs & 0x80) == 0)
                return (dcs & 0x10) != 0 ? dcs & 0x03 : -1;
            if ((dcs & 0xF0) == 0xF0)
                return dcs & 0x03;
            return -1;
        }

        /// <summary>Digits as swapped semi-octets, padded with F.</summary>
        public static sbyte[] digitsToSemiOctets(string digits)
        {
            sbyte[] octets = new sbyte[(digits.Length + 1) / 2];
            for (int i = 0; i < digits.Length; i++)
            {
                int nibble = semiOctetValue(digits[i]);
                octets[i / 2] |= (sbyte)(i % 2 == 0 ? nibble : nibble << 4);
            }
            if (digits.Length % 2 == 1)
                octets[octets.Length - 1] |= unchecked((sbyte)0xF0);
            return octets;
        }

        public static string semiOctetsToDigits(sbyte[] data, int offset, int octets, int digitCount)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < octets * 2 && sb.Length < digitCount; i++)
            {
                int b = data[offset + i / 2] & 0xFF;
                int nibble = i % 2 == 0 ? b & 0x0F : b >> 4;
                if (nibble == 0x0F)
                    break;
                sb.Append("0123456789*#abc"[nibble]);
            }
            return sb.ToString();
        }

        private static int semiOctetValue(char c)
        {
            int i = "0123456789*#abc".IndexOf(char.ToLowerInvariant(c));
            if (i < 0)
                throw new ArgumentException("Not a semi-octet digit: " + c);
            return i;
        }

        /// <summary>Reads a 7-octet service centre timestamp (GSM 03.40 9.2.3.11) as local time; null when it is no valid date.</summary>
        public static DateTime? readTimestamp(sbyte[] data, int offset)
        {
            int[] f = new int[6];
            for (int i = 0; i < 6; i++)
            {
                int b = data[offset + i] & 0xFF;
                f[i] = (b & 0x0F) * 10 + (b >> 4);
            }
            int tz = data[offset + 6] & 0xFF;
            int quarters = (tz & 0x07) * 10 + (tz >> 4);
            if ((tz & 0x08) != 0)
                quarters = -quarters;
            try
            {
                DateTimeOffset time = new DateTimeOffset(2000 + f[0], f[1], f[2], f[3], f[4], f[5], TimeSpan.FromMinutes(quarters * 15));
                return time.LocalDateTime;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>Writes a time as a 7-octet timestamp with the time zone of this machine at that time.</summary>
        public static sbyte[] writeTimestamp(DateTime time)
        {
            DateTime local = time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
            int quarters = (int)(TimeZoneInfo.Local.GetUtcOffset(local).TotalMinutes / 15);
            int[] f = { local.Year % 100, local.Month, local.Day, local.Hour, local.Minute, local.Second, Math.Abs(quarters) };
            sbyte[] octets = new sbyte[7];
            for (int i = 0; i < 7; i++)
                octets[i] = (sbyte)((f[i] / 10) | ((f[i] % 10) << 4));
            if (quarters < 0)
                octets[6] |= 0x08;
            return octets;
        }

        /// <summary>Relative validity period octet (GSM 03.40 9.2.3.12.1) for a period in hours.</summary>
        public static int validityPeriodOctetFor(int hours)
        {
            if (hours <= 12)
                return Math.Max(hours * 12 - 1, 0);
            if (hours <= 24)
                return 143 + (hours - 12) * 2;
            if (hours <= 30 * 24)
                return 166 + (hours + 23) / 24;
            return Math.Min(192 + (hours + 167) / 168, 255);
        }
    }
}
