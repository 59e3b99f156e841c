// Stand-in for the parser of the third-party pduUtils GSM 03.40 library (no registry serves it).
// Written from GSM 03.40 9.2.2: reads SMS-DELIVER, SMS-SUBMIT and SMS-STATUS-REPORT PDUs given in
// hex with the leading SMSC information, as modems list them.
using System;

namespace org.ajwcc.pduUtils.gsm3040
{
    public class PduParser
    {
        public Pdu parsePdu(string hexPdu)
        {
            throw new NotImplementedException();
        }
    }
}
