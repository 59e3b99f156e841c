/*
 * Represents one SMS taken from the modem's memory. It keeps the index and memory location it was
 * read from, so the caller can address that slot again. The PDU constructor copies the decoded
 * text, sender, multi-part numbering, ports, coding and message class from an SmsDeliveryPdu, and
 * keeps the raw user data as hex. The text-mode constructor has only date, sender and text and
 * leaves the multi-part fields at 0. When parts are merged into one message, setMpMemIndex records
 * every slot they came from.
 */
using System;
using org.ajwcc.pduUtils.gsm3040;

namespace Privitix.Sms.SmsLib {
	// A message read from the modem's memory: from an SMS-DELIVER PDU, or from the fields of a
	// text mode listing.
	[Serializable]
	public class InboundMessage : Message {
		// The messages to list: all, or only the unread or read ones.
		public new enum MessageClasses {
			/// <summary>
			/// The new modifier hides the inherited Message.MessageClasses, so in this class the
			/// bare name means these list filters. The DCS classes in the constructor are therefore
			/// written with the Message prefix.
			/// </summary>
			ALL,
			UNREAD,
			READ
		};

		// instance variables
		private string originator;
		private int memIndex;
		private string memLocation;
		private int mpRefNo;
		private int mpMaxNo;
		private int mpSeqNo;
		// the memory indices of all parts of a joined message, comma separated
		private string mpMemIndex;
		private bool endsWithMultiChar;
		private string pduUserData;
		private string pduUserDataHeader;

		public InboundMessage(SmsDeliveryPdu pdu, int myMemIndex, string myMemLocation) :
			base(Message.MessageTypes.INBOUND, pdu.Timestamp, pdu.DecodedText) {
			originator = pdu.Address;
			memIndex = myMemIndex;
			memLocation = myMemLocation;
			// Starts empty rather than null, because setMpMemIndex reads its Length.
			mpMemIndex = "";
			// all 0 for a single-part message
			mpRefNo = pdu.MpRefNo;
			mpMaxNo = pdu.MpMaxNo;
			mpSeqNo = pdu.MpSeqNo;
			endsWithMultiChar = pdu.EndsWithMultiChar;
			SrcPort = pdu.SrcPort;
			DstPort = pdu.DestPort;

			// Any coding other than 8-bit or UCS2 is treated as 7-bit.
			if (pdu.DcsEncoding == PduUtils.DCS_ENCODING_8BIT)
				Encoding = Message.MessageEncodings.ENC8BIT;
			else if (pdu.DcsEncoding == PduUtils.DCS_ENCODING_UCS2)
				Encoding = Message.MessageEncodings.ENCUCS2;
			else
				Encoding = Message.MessageEncodings.ENC7BIT;

			switch (pdu.DcsMessageClass) {
				case 0: DCSMessageClass = Message.MessageClasses.MSGCLASS_FLASH; break;
				case 1: DCSMessageClass = Message.MessageClasses.MSGCLASS_ME; break;
				case 2: DCSMessageClass = Message.MessageClasses.MSGCLASS_SIM; break;
				case 3: DCSMessageClass = Message.MessageClasses.MSGCLASS_TE; break;
				default: DCSMessageClass = Message.MessageClasses.MSGCLASS_NONE; break;
			}

			// Each value stays null when the PDU has no user data or no header, so callers must
			// check both.
			pduUserData = (pdu.UserDataAsBytes != null) ? PduUtils.bytesToPdu(pdu.UserDataAsBytes) : null;
			pduUserDataHeader = (pdu.UDHData != null) ? PduUtils.bytesToPdu(pdu.UDHData) : null;
		}

		public InboundMessage(DateTime date, string myOriginator, string text, int myMemIndex, string myMemLocation) :
			base(Message.MessageTypes.INBOUND, date, text) {
			originator = myOriginator;
			memIndex = myMemIndex;
			memLocation = myMemLocation;
			mpMemIndex = "";
		}

		/// <summary>
		/// For subclasses: the base gets neither a date nor a text, and the originator and
		/// multi-part fields keep their defaults.
		/// </summary>
		protected InboundMessage(Message.MessageTypes type, int myMemIndex, string myMemLocation) :
			base(type, null, null) {
			memIndex = myMemIndex;
			memLocation = myMemLocation;
			mpMemIndex = "";
		}

		public string Originator {
			get {
				return originator;
			}
		}

		// -1 for a joined multi-part message, whose parts are listed by getMpMemIndex.
		public int MemIndex {
			get {
				return memIndex;
			}

			set {
				memIndex = value;
			}
		}

		public string MemLocation {
			get {
				return memLocation;
			}

			set {
				memLocation = value;
			}
		}

		// 0 for a single-part message
		public int MpRefNo {
			get {
				return mpRefNo;
			}
		}

		public int MpMaxNo {
			get {
				return mpMaxNo;
			}
		}

		// 1-based
		public int MpSeqNo {
			get {
				return mpSeqNo;
			}

			set {
				mpSeqNo = value;
			}
		}

		// The 7-bit text ended with the first half of an escaped character, whose second half
		// starts the next part.
		public bool EndsWithMultiChar {
			get {
				return endsWithMultiChar;
			}

			set {
				endsWithMultiChar = value;
			}
		}

		public string getMpMemIndex() {
			return mpMemIndex;
		}

		public void setMpMemIndex(int myMemIndex) {
			// Appends with a comma, so calling with 3 and then 7 gives "3,7". Duplicates are not
			// filtered.
			mpMemIndex = (mpMemIndex.Length == 0) ? ("" + myMemIndex) : (mpMemIndex + "," + myMemIndex);
		}

		public override string PduUserData {
			get {
				return pduUserData;
			}
		}

		public override string PduUserDataHeader {
			get {
				return pduUserDataHeader;
			}
		}

		public override string ToString() {
			String mystring = "";
			mystring += "===============================================================================";
			mystring += Environment.NewLine;
			mystring += "<< " + this.GetType().Name + " >>";
			mystring += Environment.NewLine;
			mystring += "-------------------------------------------------------------------------------";
			mystring += Environment.NewLine;
			mystring += " Type: " + Type + ", Encoding: " + Encoding;
			mystring += Environment.NewLine;
			// Date is nullable; a set date is printed in RFC 1123 form through the "r" format.
			mystring += " Date: " + (Date != null ? Date.Value.ToString("r") : "[null]");
			mystring += Environment.NewLine;
			mystring += " Originator: " + Originator;
			mystring += Environment.NewLine;
			// Shows both the single index and the list of joined part indices.
			mystring += " Memory Index: " + MemIndex + " (" + mpMemIndex + "), Memory Location: " + MemLocation;
			mystring += Environment.NewLine;
			mystring += " Multi-part Ref / Seq / Max: " + MpRefNo + " / " + MpSeqNo + " / " + MpMaxNo;
			mystring += Environment.NewLine;
			mystring += " Text: " + Text;
			mystring += Environment.NewLine;
			mystring += "===============================================================================";
			mystring += Environment.NewLine;

			return mystring;
		}
	}
}
