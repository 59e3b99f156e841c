using System;
using System.Text.RegularExpressions;

namespace Privitix.Sms.SmsLib
{
    /// <summary>
    /// Patterns for reading modem responses. GetResponse joins the lines it has read so far, each
    /// ending in '\n', and tests the patterns against that text after every line.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// One printable ASCII character, as a fragment to build patterns with.
        /// </summary>
        public const string rxASCII = "[\\x20-\\x7E]";

        /// <summary>
        /// The final result codes that end a response, followed by the four unsolicited lines
        /// that GetResponse skips. The skipped lines only match when they stand alone at the start
        /// of a response, so one that arrives inside a response stays part of it.
        /// </summary>
        public static readonly Regex[] rxTerminators = new Regex[] {
            new Regex("(^|\\n)OK\\s*$"),
            new Regex("(^|\\n)\\+CM[ES] ERROR:[^\\n]*\\n$"),
            new Regex("(^|\\n)ERROR\\s*$"),
            new Regex("(^|\\n)(NO CARRIER|NO DIALTONE|NO ANSWER|BUSY)\\s*$"),

            // unsolicited: new message stored, status report stored, incoming call, caller id
            new Regex("^\\+CMTI:[^\\n]*\\n$"),
            new Regex("^\\+CDSI:[^\\n]*\\n$"),
            new Regex("^RING\\n$"),
            new Regex("^\\+CLIP:[^\\n]*\\n$")
        };

        /// <summary>
        /// "+CME ERROR: n" or "+CMS ERROR: n": group 1 is CME or CMS, group 2 the code.
        /// </summary>
        public static readonly Regex rxErrorWithCode = new Regex("\\+(CME|CMS) ERROR:\\s*(\\d+)");

        /// <summary>
        /// A plain ERROR result, without a code.
        /// </summary>
        public static readonly Regex rxPlainError = new Regex("(^|\\n)ERROR\\b");
    }
}
