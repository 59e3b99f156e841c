using System;

namespace Privitix.Sms.SmsLib {
	// Base of every message: its type, text, encoding, DCS message class, date and ports.
	[Serializable]
	public abstract class Message {
		public enum MessageTypes {
			INBOUND,
			OUTBOUND,
			STATUSREPORT,
			UNKNOWN
		};

		public enum MessageEncodings {
			ENC7BIT,
			ENC8BIT,
			ENCUCS2,
			ENCCUSTOM
		};

		// The message class of the data coding scheme; NONE leaves it out of the DCS.
		public enum MessageClasses {
			MSGCLASS_NONE,
			MSGCLASS_FLASH,
			MSGCLASS_ME,
			MSGCLASS_SIM,
			MSGCLASS_TE
		};

		// instance variables
		private MessageTypes type;
		private DateTime? date;
		private string text;
		private MessageEncodings encoding;
		private MessageClasses dcsMessageClass;
		private int srcPort;
		private int dstPort;

		protected Message(MessageTypes myType, DateTime? myDate, string myText) {
			type = myType;
			date = myDate;
			text = myText;
			encoding = MessageEncodings.ENC7BIT;
			dcsMessageClass = MessageClasses.MSGCLASS_NONE;
			// -1 means no port addressing.
			srcPort = -1;
			dstPort = -1;
		}

		public MessageTypes Type {
			get {
				return type;
			}
		}

		public DateTime? Date {
			get {
				return date;
			}

			protected set {
				date = value;
			}
		}

		public virtual string Text {
			get {
				return text;
			}

			set {
				text = value;
			}
		}

		// Appends the text of a further part.
		public virtual void addText(string s) {
			text = (text ?? "") + s;
		}

		public virtual MessageEncodings Encoding {
			get {
				return encoding;
			}

			set {
				encoding = value;
			}
		}

		public MessageClasses DCSMessageClass {
			get {
				return dcsMessageClass;
			}

			set {
				dcsMessageClass = value;
			}
		}

		public int SrcPort {
			get {
				return srcPort;
			}

			protected set {
				srcPort = value;
			}
		}

		public int DstPort {
			get {
				return dstPort;
			}

			protected set {
				dstPort = value;
			}
		}

		// The user data in hex, and its header in hex (null when there is none).
		public abstract string PduUserData { get; }

		public abstract string PduUserDataHeader { get; }

		// The fields are copied directly, since a subclass may refuse its Text setter.
		protected void copyTo(Message msg) {
			msg.date = date;
			msg.text = text;
			msg.encoding = encoding;
			msg.dcsMessageClass = dcsMessageClass;
			msg.srcPort = srcPort;
			msg.dstPort = dstPort;
		}
	}
}
