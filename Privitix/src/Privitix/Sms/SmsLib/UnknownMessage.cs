/*
 * Wraps an inbound message of type UNKNOWN as its raw PDU string plus the memory index and
 * location it was read from.
 */
using System;

namespace Privitix.Sms.SmsLib
{
	[Serializable]
	public class UnknownMessage : InboundMessage
	{
		private string pdu;

		public virtual string PDU
		{
			get {
				return pdu;
			}
		}

		public UnknownMessage(string myPdu, int memIndex, string memLocation)
			: base(Message.MessageTypes.UNKNOWN, memIndex, memLocation) {
			pdu = myPdu;
		}

		/// <summary>
		/// The dump shows only the index and location; the raw PDU is left out and is available
		/// through the PDU property.
		/// </summary>
		public override string ToString() {
			String mystring = "";
			mystring += "===============================================================================";
			mystring += Environment.NewLine;
			mystring += "<< UNKNOWN MESSAGE DUMP >>";
			mystring += Environment.NewLine;
			mystring += "-------------------------------------------------------------------------------";
			mystring += Environment.NewLine;
			mystring += " Memory Index: " + MemIndex;
			mystring += Environment.NewLine;
			mystring += " Memory Location: " + MemLocation;
			mystring += Environment.NewLine;
			mystring += "===============================================================================";
			mystring += Environment.NewLine;

			return mystring;
		}
	}
}
