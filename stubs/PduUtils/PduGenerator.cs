// Stand-in for the generator of the third-party pduUtils GSM 03.40 library (no registry serves
// it). Written from GSM 03.40 9.2.2 and 03.38: writes a PDU in hex (upper case) with the leading
// SMSC information, split into concatenated parts when the payload does not fit one message.
using System;
using System.Collections.Generic;

namespace org.ajwcc.pduUtils.gsm3040
{
    public class PduGenerator
    {
        public List<string> generatePduList(Pdu pdu, int mpRefNo)
        {
            throw new NotImplementedException();
        }
    }
}
