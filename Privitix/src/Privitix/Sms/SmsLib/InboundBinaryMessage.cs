using System;
using org.ajwcc.pduUtils.gsm3040;

namespace Privitix.Sms.SmsLib {
	// An inbound message with 8-bit data instead of text.
	[Serializable]
	public class InboundBinaryMessage : InboundMessage {
		private sbyte[] dataBytes;

		public InboundBinaryMessage(SmsDeliveryPdu pdu, int memIndex, string memLocation) :
			base(pdu, memIndex, memLocation) {
			dataBytes = pdu.DataBytes;
		}

		public virtual sbyte[] DataBytes {
			get {
				return dataBytes;
			}
		}

		// Appends the data of a further part.
		public virtual void addDataBytes(sbyte[] myDataBytes) {
			if (dataBytes == null) {
				dataBytes = myDataBytes;
			} else if (myDataBytes != null) {
				sbyte[] tmp = new sbyte[dataBytes.Length + myDataBytes.Length];
				Array.Copy(dataBytes, 0, tmp, 0, dataBytes.Length);
				Array.Copy(myDataBytes, 0, tmp, dataBytes.Length, myDataBytes.Length);
				dataBytes = tmp;
			}
		}

		// The data as hex text, two digits per byte (null without data).
		public virtual string DecodedText {
			get {
				return (dataBytes != null) ? PduUtils.bytesToPdu(dataBytes) : null;
			}
		}
	}
}
