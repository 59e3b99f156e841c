/*
 * Turns the numeric code of a modem error result into its text through two static tables, one for
 * +CME ERROR codes and one for +CMS ERROR codes. Each getter is a single dictionary lookup and
 * returns null for any code not listed, including gaps inside a range such as CME 8 or 19. The
 * tables are independent, so the caller must pick the one that matches the result code's prefix:
 * 10 is "SIM not inserted" as a CME code but "call barred" as a CMS code. Numbers arrive only when
 * the modem reports errors numerically; in verbose mode it sends the text itself.
 */
using System;
using System.Collections.Generic;

namespace Privitix.Sms.SmsLib
{
    /// <summary>
    /// Texts of the +CME ERROR codes (3GPP TS 27.007, 9.2) and the +CMS ERROR codes (3GPP TS
    /// 27.005, 3.2.5, with the RP causes of TS 24.011 E-2 and the TP-FCS values of TS 23.040
    /// 9.2.3.22 that it includes). A code not in the tables gives null.
    /// </summary>
    public static class GsmErrors
    {
        /// <summary>
        /// Code 100 gives "unknown", which is a listed text, while an unlisted code such as 99
        /// gives null, so callers must handle both outcomes.
        /// </summary>
        public static string GetCmeError(int iCode)
        {
            string strText;
            return ms_cmeErrors.TryGetValue(iCode, out strText) ? strText : null;
        }

        /// <summary>
        /// Looks only in the CMS table, so passing a CME code here can return an unrelated text: 3
        /// gives null and 30 gives "unknown subscriber".
        /// </summary>
        public static string GetCmsError(int iCode)
        {
            string strText;
            return ms_cmsErrors.TryGetValue(iCode, out strText) ? strText : null;
        }

        /// <summary>
        /// Keys are sparse: 0 to 50 cover phone and SIM states and 100 to 150 the GPRS errors. Each
        /// key must appear once, because a duplicate key in this initializer would throw when the
        /// class is first used.
        /// </summary>
        private static readonly Dictionary<int, string> ms_cmeErrors = new Dictionary<int, string> {
            { 0, "phone failure" },
            { 1, "no connection to phone" },
            { 2, "phone-adaptor link reserved" },
            { 3, "operation not allowed" },
            { 4, "operation not supported" },
            { 5, "PH-SIM PIN required" },
            { 6, "PH-FSIM PIN required" },
            { 7, "PH-FSIM PUK required" },
            { 10, "SIM not inserted" },
            { 11, "SIM PIN required" },
            { 12, "SIM PUK required" },
            { 13, "SIM failure" },
            { 14, "SIM busy" },
            { 15, "SIM wrong" },
            { 16, "incorrect password" },
            { 17, "SIM PIN2 required" },
            { 18, "SIM PUK2 required" },
            { 20, "memory full" },
            { 21, "invalid index" },
            { 22, "not found" },
            { 23, "memory failure" },
            { 24, "text string too long" },
            { 25, "invalid characters in text string" },
            { 26, "dial string too long" },
            { 27, "invalid characters in dial string" },
            { 30, "no network service" },
            { 31, "network timeout" },
            { 32, "network not allowed - emergency calls only" },
            { 40, "network personalization PIN required" },
            { 41, "network personalization PUK required" },
            { 42, "network subset personalization PIN required" },
            { 43, "network subset personalization PUK required" },
            { 44, "service provider personalization PIN required" },
            { 45, "service provider personalization PUK required" },
            { 46, "corporate personalization PIN required" },
            { 47, "corporate personalization PUK required" },
            { 48, "hidden key required" },
            { 49, "EAP method not supported" },
            { 50, "incorrect parameters" },
            { 100, "unknown" },
            { 103, "illegal MS" },
            { 106, "illegal ME" },
            { 107, "GPRS services not allowed" },
            { 111, "PLMN not allowed" },
            { 112, "location area not allowed" },
            { 113, "roaming not allowed in this location area" },
            { 132, "service option not supported" },
            { 133, "requested service option not subscribed" },
            { 134, "service option temporarily out of order" },
            { 148, "unspecified GPRS error" },
            { 149, "PDP authentication failure" },
            { 150, "invalid mobile class" }
        };

        /// <summary>
        /// Three bands share this table without overlapping: 1 to 127, 128 to 255 and 300 to 500.
        /// Many 3xx texts mirror a CME entry 300 lower, so CMS 310 and CME 10 are both "SIM not
        /// inserted" and CMS 311 and CME 11 are both "SIM PIN required". The pattern breaks
        /// elsewhere: CMS 312 is "PH-SIM PIN required" while CME 12 is "SIM PUK required".
        /// </summary>
        private static readonly Dictionary<int, string> ms_cmsErrors = new Dictionary<int, string> {
            // RP causes (TS 24.011 E-2)
            { 1, "unassigned (unallocated) number" },
            { 8, "operator determined barring" },
            { 10, "call barred" },
            { 21, "short message transfer rejected" },
            { 27, "destination out of service" },
            { 28, "unidentified subscriber" },
            { 29, "facility rejected" },
            { 30, "unknown subscriber" },
            { 38, "network out of order" },
            { 41, "temporary failure" },
            { 42, "congestion" },
            { 47, "resources unavailable, unspecified" },
            { 50, "requested facility not subscribed" },
            { 69, "requested facility not implemented" },
            { 81, "invalid short message transfer reference value" },
            { 95, "invalid message, unspecified" },
            { 96, "invalid mandatory information" },
            { 97, "message type non-existent or not implemented" },
            { 98, "message not compatible with short message protocol state" },
            { 99, "information element non-existent or not implemented" },
            { 111, "protocol error, unspecified" },
            { 127, "interworking, unspecified" },
            // TP failure causes (TS 23.040 9.2.3.22)
            { 128, "telematic interworking not supported" },
            { 129, "short message type 0 not supported" },
            { 130, "cannot replace short message" },
            { 143, "unspecified TP-PID error" },
            { 144, "data coding scheme (alphabet) not supported" },
            { 145, "message class not supported" },
            { 159, "unspecified TP-DCS error" },
            { 160, "command cannot be actioned" },
            { 161, "command unsupported" },
            { 175, "unspecified TP-Command error" },
            { 176, "TPDU not supported" },
            { 192, "SC busy" },
            { 193, "no SC subscription" },
            { 194, "SC system failure" },
            { 195, "invalid SME address" },
            { 196, "destination SME barred" },
            { 197, "SM rejected-duplicate SM" },
            { 198, "TP-VPF not supported" },
            { 199, "TP-VP not supported" },
            { 208, "SIM SMS storage full" },
            { 209, "no SMS storage capability in SIM" },
            { 210, "error in MS" },
            { 211, "memory capacity exceeded" },
            { 212, "SIM application toolkit busy" },
            { 213, "SIM data download error" },
            { 255, "unspecified error cause" },
            // errors of the ME or the network (TS 27.005 3.2.5)
            { 300, "ME failure" },
            { 301, "SMS service of ME reserved" },
            { 302, "operation not allowed" },
            { 303, "operation not supported" },
            { 304, "invalid PDU mode parameter" },
            { 305, "invalid text mode parameter" },
            { 310, "SIM not inserted" },
            { 311, "SIM PIN required" },
            { 312, "PH-SIM PIN required" },
            { 313, "SIM failure" },
            { 314, "SIM busy" },
            { 315, "SIM wrong" },
            { 316, "SIM PUK required" },
            { 317, "SIM PIN2 required" },
            { 318, "SIM PUK2 required" },
            { 320, "memory failure" },
            { 321, "invalid memory index" },
            { 322, "memory full" },
            { 330, "SMSC address unknown" },
            { 331, "no network service" },
            { 332, "network timeout" },
            { 340, "no +CNMA acknowledgement expected" },
            { 500, "unknown error" }
        };
    }
}
