/*
 * Represents a delivery report read from modem memory, either decoded from an SMS-STATUS-REPORT
 * PDU or built from a reference number and dates alone. The PDU constructor copies the reference,
 * recipient and both timestamps, then maps the status byte to a DeliveryStatuses value and a
 * readable Text. The other constructor leaves the status UNKNOWN and Text empty. Both set Date to
 * null.
 */
using System;
using org.ajwcc.pduUtils.gsm3040;

namespace Privitix.Sms.SmsLib
{
	[Serializable]
	public class StatusReportMessage : InboundMessage
	{
		private string recipient;
		private System.Nullable<DateTime> sent; // null if no date has been set yet
		private System.Nullable<DateTime> received;
		private DeliveryStatuses status;
		private string refNo;

		public enum DeliveryStatuses {
			UNKNOWN,
			DELIVERED,
			KEEPTRYING,
			ABORTED
		};

		public virtual string Recipient
		{
			get {
				return recipient;
			}
		}

		public virtual DateTime Received
		{
			get {
				// Throws when the date was never set, because Value is read on an empty nullable.
				return new DateTime(received.Value.Ticks);
			}

			set {
				received = new System.Nullable<DateTime>(value);
			}
		}

		public virtual DateTime Sent
		{
			get {
				return new DateTime(sent.Value.Ticks);
			}

			set {
				sent = new System.Nullable<DateTime>(value);
			}
		}

		public virtual DeliveryStatuses Status
		{
			get {
				return status;
			}

			set {
				status = value;
			}
		}

		public virtual string RefNo {
			get {
				return refNo;
			}
		}

		public StatusReportMessage(SmsStatusReportPdu pdu, int memIndex, string memLocation) :
			base(Message.MessageTypes.STATUSREPORT, memIndex, memLocation) {

			this.refNo = Convert.ToString(pdu.MessageReference);
			this.recipient = pdu.Address;
			this.sent = pdu.Timestamp;
			this.received = pdu.DischargeTime;
			// status message values, see GSM 03.40 secion 9.2.3.15
			int status = pdu.Status;
			// The checks run in order and later ones overwrite earlier ones: 0x00 or 0x1F gives
			// DELIVERED, 0x21 gives KEEPTRYING and 0x41 gives ABORTED. 0x61 matches 0x20, 0x40 and
			// 0x60 in turn and ends with text 03 and ABORTED.
			if ((status & 0x60) == 0) {
				this.Text = "00 - Successful Delivery.";
				this.status = DeliveryStatuses.DELIVERED;
			}
			if ((status & 0x20) == 0x20) {
				this.Text = "01 - Errors, will retry dispatch.";
				this.status = DeliveryStatuses.KEEPTRYING;
			}
			if ((status & 0x40) == 0x40) {
				this.Text = "02 - Errors, stopped retrying dispatch.";
				this.status = DeliveryStatuses.ABORTED;
			}
			if ((status & 0x60) == 0x60) {
				this.Text = "03 - Errors, stopped retrying dispatch.";
				this.status = DeliveryStatuses.ABORTED;
			}

			Date = null;
		}

		public StatusReportMessage(string myRefNo, int memIndex, string memLocation, System.Nullable<DateTime> dateOriginal, System.Nullable<DateTime> dateReceived) :
			base(Message.MessageTypes.STATUSREPORT, memIndex, memLocation) {
			refNo = myRefNo;
			sent = dateOriginal;
			received = dateReceived;
			Text = "";
			status = DeliveryStatuses.UNKNOWN;
			Date = null;
		}
	}
}
