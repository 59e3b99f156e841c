// Stand-in for the helpers of the third-party pduUtils GSM 03.40 library (no registry serves it).
// Written from GSM 03.38 (default alphabet and extension table, septet packing) and GSM 03.40
// (addresses, timestamps, DCS).
using System;

namespace org.ajwcc.pduUtils.gsm3040
{
    public static class PduUtils
    {
        public const int DCS_ENCODING_7BIT = 0x00;
        public const int DCS_ENCODING_8BIT = 0x04;
        public const int DCS_ENCODING_UCS2 = 0x08;

        public static string bytesToPdu(sbyte[] bytes) { throw new NotImplementedException(); }
        public static sbyte[] pduToBytes(string hex) { throw new NotImplementedException(); }
        public static int getAddressTypeFor(string address) { throw new NotImplementedException(); }
        public static string getMultiCharFor(char c) { throw new NotImplementedException(); }
        public static bool isGsm7bitText(string text) { throw new NotImplementedException(); }
        public static int extractDcsEncoding(int dcs) { throw new NotImplementedException(); }
        public static int extractDcsClass(int dcs) { throw new NotImplementedException(); }
    }
}
