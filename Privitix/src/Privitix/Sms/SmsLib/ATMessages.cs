/*
 * Queries a GSM modem over a stream with AT commands and models outgoing SMS messages. ModemInfo's
 * static helpers each send one AT command through ATIO.SendATCommand and return the raw reply.
 * GetModemInfo strips OK from the replies, turns ERROR into "N/A" or a numeric fallback, and
 * parses CSQ, CBC and CGATT into one ModemInfo value. OutboundMessage holds recipient, delivery
 * and status fields and turns itself into SMS-SUBMIT PDUs: createPduObject picks the PDU,
 * initPduObject fills SMSC, address, DCS and validity, and setAsPduPayload adds the content last.
 * OutboundBinaryMessage swaps the text payload for raw bytes and forces 8-bit encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NLog;
using org.ajwcc.pduUtils.gsm3040;


namespace Privitix.Sms.SmsLib {
	// Access information about a device
	// This doesn't feel complete yet, somehow I want to get these results without
	// having to send AT commands every time this information is requested.
	public struct ModemInfo
	{
		// instance variables
		public String Manufacturer;
		public String Model;
		public String SerialNumber;
		public String SoftwareVersion;
		public String IMSI;

		/// <summary>
		/// True only when the CGATT reply matches the pattern that ends in 1 followed by OK.
		/// </summary>
		public bool GprsStatus;       // 3/4.7.32
		/// <summary>
		/// GetModemInfo leaves -1 when CSQ reports 99 or can't be parsed, and 0 when the modem
		/// answers ERROR.
		/// </summary>
		public int  SignalLevel;      // 3/4.7.32 signal in percent
		/// <summary>
		/// Taken from the second CBC number as reported, with no scaling; 0 on ERROR or on a reply
		/// that doesn't parse.
		/// </summary>
		public int  BatteryLevel;     // 3/4.7.33 battery level in percent

		// AT+CGMI
		public static String GetManufacturer(Stream stream) {
			// Each getter sends its command once and returns the modem's raw reply, including any
			// OK or ERROR text; parsing is left to GetModemInfo.
			return ATIO.SendATCommand(stream, "AT+CGMI");
		}

		// AT+CGMM
		public static String GetModel(Stream stream) {
			return ATIO.SendATCommand(stream, "AT+CGMM");
		}

		// AT+CGSN
		public static String GetSerialNo(Stream stream) {
			return ATIO.SendATCommand(stream, "AT+CGSN");
		}

		// AT+CIMI
		public static String GetImsi(Stream stream) {
			return ATIO.SendATCommand(stream, "AT+CIMI");
		}

		// AT+CGMR
		public static String GetSwVersion(Stream stream) {
			return ATIO.SendATCommand(stream, "AT+CGMR");
		}

		// AT+CBC
		public static String GetBatteryLevel(Stream stream) {
			return ATIO.SendATCommand(stream, "AT+CBC");
		}

		// AT+CSQ
		public static String GetSignalLevel(Stream stream) {
			return ATIO.SendATCommand(stream, "AT+CSQ");
		}

		// GPRS ATTACHED
		public static String GetGprsStatus(Stream stream) {
			return ATIO.SendATCommand(stream, "AT+CGATT?");
		}

		// AT+CNUM
		public static String GetMSISDN(Stream stream) {
			return ATIO.SendATCommand(stream, "AT+CNUM");
		}

        private static Logger m_nlog = LogManager.GetCurrentClassLogger();

		// Dump
		public static void DumpModemInformation(Stream stream) {
			// Logs raw replies only and parses nothing. Settings.AT_WAIT (200 ms as initialized)
			// is slept around most commands, but the last five queries are sent back to back.
			m_nlog.Info("--- Raw Modem information AT responses ---");

			Thread.Sleep(Settings.AT_WAIT);
			m_nlog.Info("Manufacturer: {0}", GetManufacturer(stream));
			Thread.Sleep(Settings.AT_WAIT);
			m_nlog.Info("Model: {0}", GetModel(stream));
			Thread.Sleep(Settings.AT_WAIT);
			m_nlog.Info("SW version: {0}", GetSwVersion(stream));
			// For GMI, GMM and ATI the reply is read first and the pause follows, unlike the
			// getter calls above, which pause before sending.
			String gmi = ATIO.SendATCommand(stream, "AT+GMI");
			Thread.Sleep(Settings.AT_WAIT);
			m_nlog.Info("GMI: {0}", gmi);
			String gmm = ATIO.SendATCommand(stream, "AT+GMM");
			Thread.Sleep(Settings.AT_WAIT);
			m_nlog.Info("GMM: {0}", gmm);
			String ati = ATIO.SendATCommand(stream, "ATI");
			Thread.Sleep(Settings.AT_WAIT);
			m_nlog.Info("ATI: {0}", ati);
			Thread.Sleep(Settings.AT_WAIT);
			m_nlog.Info("GPRS Status: {0}",   GetGprsStatus(stream));
			m_nlog.Info("Signal Level: {0}",  GetSignalLevel(stream));
			m_nlog.Info("Battery Level: {0}", GetBatteryLevel(stream));
			m_nlog.Info("Serial No: {0}",     GetSerialNo(stream));
			m_nlog.Info("MSISDN: {0}",        GetMSISDN(stream));
			m_nlog.Info("------");
		}

		// Parse data together to a nice object for this export
		public static ModemInfo GetModemInfo(Stream stream) {
			// A reply containing ERROR anywhere becomes "N/A"; otherwise OK with its surrounding
			// whitespace is cut out. The commands here run back to back, without the AT_WAIT
			// pauses that DumpModemInformation uses.
			Regex rxOK = new Regex("\\s+OK\\s+");

			// Read modem data:
			String ati = ATIO.SendATCommand(stream, "ATI");
			ati = (ati.IndexOf("ERROR") == - 1) ? rxOK.Replace(ati, "") : "N/A";
			String gmi = GetManufacturer(stream);
			if (gmi.IndexOf("ERROR") >= 0) {
				gmi = "N/A";
			} else {
				gmi = rxOK.Replace(gmi, "");
				// When the reply has the +CGMI: "…" form, only the quoted text is kept; otherwise
				// the reply stays as it is once OK is removed.
				Regex rxGmi = new Regex("\\+CGMI: \"("+Constants.rxASCII+"+)\"");
				Match mGmi = rxGmi.Match(gmi);
				if (mGmi.Success) {
					gmi = mGmi.Groups[1].Value;
				}
			}
			String igmi = ATIO.SendATCommand(stream, "AT+GMI");
			igmi = (igmi.IndexOf("ERROR") == - 1) ? rxOK.Replace(igmi, "") : "N/A";

			String gmm = GetModel(stream);
			if (gmm.IndexOf("ERROR") >= 0) {
				gmm = "N/A";
			} else {
				gmm = rxOK.Replace(gmm, "");
			}
			String sn = GetSerialNo(stream);
			if (sn.IndexOf("ERROR") >= 0) {
				sn = "N/A";
			} else {
				// The serial is reduced to the digits after "IMEI" when that prefix appears;
				// otherwise the response is kept without its OK.
				sn = rxOK.Replace(sn, "");
				Regex rxSn = new Regex("IMEI([0-9]+)");
				Match mSn = rxSn.Match(sn);
				if (mSn.Success)
					sn = mSn.Groups[1].Value;
			}
			String swVersion = GetSwVersion(stream);
			if (swVersion.IndexOf("ERROR") >= 0) {
				swVersion = "N/A";
			} else {
				swVersion = rxOK.Replace(swVersion, "");
			}
			String imsi = GetImsi(stream);
			if (imsi.IndexOf("ERROR") >= 0) {
				imsi = "N/A";
			} else {
				imsi = rxOK.Replace(imsi, "");
			}
			
			String gprs     = GetGprsStatus(stream);
			// This reply gets no ERROR check. ERROR, or any reply that doesn't match +CGATT: … 1
			// followed by whitespace, OK and whitespace, gives false. The trailing \s means OK
			// must be followed by whitespace.
			Regex rxGprs    = new Regex("\\+CGATT:"+Constants.rxASCII+"*1\\sOK\\s");
			bool  gprsState = rxGprs.IsMatch(gprs); // GPRS ATTACHED
			
			int signalPercent = -1; // between 0-100% (see 3/4.7.5 pg. 244)
			string csq = GetSignalLevel(stream);
			if (csq.IndexOf("ERROR") >= 0) {
				// ERROR gives 0, while a reply with no parsable +CSQ line keeps -1.
				signalPercent = 0;
			} else {
				Match m = new Regex(@"\+CSQ: (\d+),\s*(\d+)").Match(csq);
				if (m.Success) {
					// The first CSQ number runs 0..31 and is scaled to percent with integer
					// division, e.g. 15 gives 1500/31 = 48 and 31 gives 100. The CSQ value 99
					// (not known) leaves -1.
					if (m.Groups[1].Value != "99")
						signalPercent = (int.Parse(m.Groups[1].Value) * 100) / 31;
				}
			}
			
			int battLevel = -1; // between 0-100%
			string cbc = GetBatteryLevel(stream);
			if (cbc.IndexOf("ERROR") >= 0) {
				battLevel = 0;
			} else {
				Match m = new Regex(@"\+CBC: (\d+),\s*(\d+)").Match(cbc);
				if (m.Success) {
					// The second CBC number is used as it stands; e.g. "+CBC: 0,85" gives 85.
					battLevel = int.Parse(m.Groups[2].Value);
				} else {
					battLevel = 0;
				}
			}
			
			// Each string field is either "N/A" or the reply without OK, in some cases narrowed by
			// the CGMI or IMEI patterns.
			return new ModemInfo {
                Manufacturer = gmi, Model = gmm, SerialNumber = sn, 
                SoftwareVersion = swVersion, IMSI = imsi, GprsStatus = gprsState, SignalLevel = signalPercent, 
                BatteryLevel = battLevel
			};
		}
	}

	// OutgoingMessage class
	[Serializable]
	public class OutboundMessage : Message {
		private static Logger m_nlog = LogManager.GetCurrentClassLogger();

		// instance variables
		protected internal string recipient;
		/// <summary>
		/// null means no dispatch date; ToString then prints [null].
		/// </summary>
		private DateTime? dispatchDate;
		/// <summary>
		/// Both constructors set this to -1, and initPduObject passes it to pdu.ValidityPeriod
		/// unchanged.
		/// </summary>
		private int validityPeriod;
		private bool statusReport;
		private string from;

		// message status constants

		public enum MessageStatuses {
			UNSENT,
			SENT,
			FAILED
		};

		/// <summary>
		/// Starts as UNSENT. The FailureCause setter can force it to FAILED.
		/// </summary>
		private MessageStatuses messageStatus;

		public enum FailureCauses {
			NO_ERROR,
			BAD_NUMBER,
			BAD_FORMAT,
			GATEWAY_FAILURE,
			NO_CREDIT,
			GATEWAY_AUTH,
			NO_ROUTE,
			UNKNOWN
		};

		private FailureCauses failureCause;

		private int retryCount;

		private string refNo;

		// get & set methods

		public virtual String Recipient {
			get {
				return recipient;
			}

			set {
				recipient = value;
			}
		}


		public virtual DateTime? DispatchDate {
			get {
				if (dispatchDate != null)
				{
					// A new DateTime is rebuilt from the ticks, so its Kind is always Unspecified,
					// whatever the stored value had.
					return new DateTime(dispatchDate.Value.Ticks);
				}
				else return null;
			}

			set {
				this.dispatchDate = value;
			}
		}


		public virtual bool FlashSms {
			get {
				// Only the flash class counts; the ME, SIM and TE classes read as false.
				if (DCSMessageClass == MessageClasses.MSGCLASS_FLASH)
					return true;
				else return false;
			}

			set {
				// Clearing sets MSGCLASS_NONE, which also drops any ME, SIM or TE class that was
				// set.
				if (value)
					DCSMessageClass = MessageClasses.MSGCLASS_FLASH;
				else DCSMessageClass = MessageClasses.MSGCLASS_NONE;
			}
		}


		public virtual bool StatusReport {
			get {
				return statusReport;
			}

			set {
				statusReport = value;
			}
		}


		public virtual int ValidityPeriod {
			get {
				return validityPeriod;
			}

			set {
				validityPeriod = value;
			}
		}


		public virtual string From {
			get {
				return from;
			}

			set {
				from = value;
			}
		}


		public virtual MessageStatuses MessageStatus {
			get {
				return messageStatus;
			}

			set {
				messageStatus = value;
			}
		}


		public virtual FailureCauses FailureCause {
			get {
				return failureCause;
			}
			set {
				// Any cause other than NO_ERROR forces FAILED. Setting NO_ERROR later leaves the
				// status as it is.
				if (value != FailureCauses.NO_ERROR)
					messageStatus = MessageStatuses.FAILED;
				failureCause = value;
			}
		}


		public int RetryCount {
			get {
				return retryCount;
			}
			set {
				retryCount = value;
			}
		}


		public void incrementRetryCount()
		{
			retryCount++;
		}


		public virtual String RefNo {
			get {
				return refNo;
			}

			set {
				refNo = value;
			}
		}
		// end get & set methods


		///<summary>Sets the payload of the pdu to whatever content this message contains.</summary>
		protected internal virtual void setAsPduPayload(SmsSubmitPdu pdu) {
			// Plain messages carry their Text as the payload; OutboundBinaryMessage overrides this
			// with raw bytes.
			pdu.DecodedText = Text;
		}


		public override String PduUserData {
			get {
				// Builds the PDUs the way getPdus does, but with an empty SMSC and reference 1. It
				// then parses each one back and joins the hex of every part's user data. The
				// 7-bit-with-UDH check runs after generation, so that case still builds the PDUs
				// before it throws.
				PduGenerator gen = new PduGenerator();
				SmsSubmitPdu pdu = createPduObject();
				initPduObject(pdu, "");
				List<string> pdus = gen.generatePduList(pdu, 1);
				if ((pdu.hasTpUdhi()) && (base.Encoding == Message.MessageEncodings.ENC7BIT))
				{
					throw new System.SystemException("getPduUserData() not supported for 7-bit messages with UDH");
				}
				StringBuilder buff = new StringBuilder();
				PduParser parser = new PduParser();
				foreach (string p in pdus)
				{
					Pdu pduObj = parser.parsePdu(p);
					buff.Append(PduUtils.bytesToPdu(pduObj.UserDataAsBytes));
				}
				return buff.ToString();
			}
		}


		public override String PduUserDataHeader {
			get {
				// Only the first generated PDU is parsed. Returns null when that PDU has no UDH.
				PduGenerator gen = new PduGenerator();
				SmsSubmitPdu pdu = createPduObject();
				initPduObject(pdu, "");
				List<string> pdus = gen.generatePduList(pdu, 1);
				PduParser parser = new PduParser();
				Pdu pduObj = parser.parsePdu(pdus[0]);
				sbyte[] udhBytes = pduObj.UDHData;
				return ((udhBytes != null) ? PduUtils.bytesToPdu(udhBytes) : null);
			}
		}

		// constructors

		public OutboundMessage() :
			base(Message.MessageTypes.OUTBOUND, null, null) {
			recipient = "";
			validityPeriod = -1;
			statusReport = false;
			DCSMessageClass = MessageClasses.MSGCLASS_NONE;
			from = "";
			dispatchDate = null;
			// Date is set to the current time here even though null was passed to the base.
			Date = DateTime.Now;
			// This goes through the overridden Encoding setter, where 7-bit never throws.
			Encoding = Message.MessageEncodings.ENC7BIT;
			messageStatus = MessageStatuses.UNSENT;
			failureCause = FailureCauses.NO_ERROR;
			refNo = "";
			retryCount = 0;
		}

		public OutboundMessage(String myRecipient, String text) :
			base(Message.MessageTypes.OUTBOUND, DateTime.Now, text) {
			recipient = myRecipient;
			validityPeriod = -1;
			statusReport = false;
			DCSMessageClass = MessageClasses.MSGCLASS_NONE;
			from = "";
			dispatchDate = null;
			// Uses the same defaults as the parameterless constructor, setting Date to now again
			// after the base call.
			Date = DateTime.Now;
			Encoding = Message.MessageEncodings.ENC7BIT;
			messageStatus = MessageStatuses.UNSENT;
			failureCause = FailureCauses.NO_ERROR;
			refNo = "";
			retryCount = 0;
		}

		public override String ToString() {
			String mystring = "";
			mystring += "===============================================================================";
			mystring += System.Environment.NewLine;
			mystring += "<< " + this.GetType().Name + " >>";
			mystring += System.Environment.NewLine;
			mystring += "-------------------------------------------------------------------------------";
			mystring += System.Environment.NewLine;
			// Any encoding other than 7-bit or 8-bit, custom included, prints as UCS2.
			mystring += " Encoding: " + (base.Encoding == Message.MessageEncodings.ENC7BIT ? "7-bit"
					: base.Encoding == Message.MessageEncodings.ENC8BIT ? "8-bit" : "UCS2 (Unicode)");
			mystring += System.Environment.NewLine;
			mystring += " Date: " + (Date != null ? Date.Value.ToString("r") : "[null]");
			mystring += System.Environment.NewLine;
			mystring += " SMSC Ref No: " + RefNo;
			mystring += System.Environment.NewLine;
			mystring += " Recipient: " + Recipient;
			mystring += System.Environment.NewLine;
			mystring += " Dispatch Date: " +
					           (DispatchDate != null ? DispatchDate.Value.ToString("r") : "[null]");
			mystring += System.Environment.NewLine;
			mystring += " Message Status: " + MessageStatus;
			mystring += System.Environment.NewLine;
			mystring += " Validity Period (Hours): " + ValidityPeriod;
			mystring += System.Environment.NewLine;
			mystring += " Status Report: " + StatusReport;
			mystring += System.Environment.NewLine;
			mystring += " Source / Destination Ports: " + SrcPort + " / " + DstPort;
			mystring += System.Environment.NewLine;
			mystring += " Flash SMS: " + FlashSms;
			mystring += System.Environment.NewLine;
			// Binary messages print the hex of DataBytes, because their Text getter throws.
			if (this is OutboundBinaryMessage) {
				OutboundBinaryMessage msg = (OutboundBinaryMessage) this;

				if (msg.DataBytes != null) {
					String decodedBinaryMessage = PduUtils.bytesToPdu(msg.DataBytes);
					mystring += " Binary: " + decodedBinaryMessage;
					mystring += System.Environment.NewLine;
				} else {
					mystring += " Binary: null";
					mystring += System.Environment.NewLine;
				}
			} else {
				mystring += " Text: " + Text;
				mystring += System.Environment.NewLine;
				// Any exception from PduUserData, such as the one thrown for 7-bit with a UDH, is
				// logged and replaced by a placeholder line, so ToString still returns.
				try {
					mystring += " PDU data: " + PduUserData;
					mystring += System.Environment.NewLine;
				} catch (Exception e) {
					m_nlog.InfoException("PDU data: <cannot extract properly, udh present>", e);
					mystring += " PDU data: <cannot extract properly, udh present>";
					mystring += System.Environment.NewLine;
				}
			}
			mystring += "===============================================================================";
			mystring += System.Environment.NewLine;

			return mystring;
		}

		public List<String> getPdus(String smscNumber, int mpRefNo) {

			// smscNumber must not be null, because initPduObject calls StartsWith on it. mpRefNo
			// is handed to generatePduList unchanged.
			PduGenerator pduGen = new PduGenerator();

			SmsSubmitPdu pdu = createPduObject();

			initPduObject(pdu, smscNumber);

			return pduGen.generatePduList(pdu, mpRefNo);
		}

		protected internal virtual SmsSubmitPdu createPduObject() {
			SmsSubmitPdu pdu;
			// With statusReport set, the factory receives 48; otherwise its parameterless overload
			// is used.
			if (statusReport) {
				pdu = PduFactory.newSmsSubmitPdu(48);
			} else {
				pdu = PduFactory.newSmsSubmitPdu();
			}
			return pdu;
		}

		protected internal virtual void initPduObject(SmsSubmitPdu pdu, String smscNumber)
		{
			// Port information is added only when both ports are zero or more.
			if ((DstPort > -1) && (SrcPort > -1)) {
				pdu.addInformationElement(org.ajwcc.pduUtils.gsm3040.ie.InformationElementFactory.generatePortInfo(this.DstPort,
				                                                                                                   this.SrcPort));
			}

			String smscNumberTmp = smscNumber;
			//chop off any country codes "+"
			if (smscNumber.StartsWith("+")) {
				smscNumberTmp = smscNumber.Substring(1);
			}
			// The length is one byte plus the digits packed two per byte, rounded up: 11 digits
			// give 1+5+1 = 7, 10 digits give 6, and the empty SMSC that PduUserData passes gives
			// 1. The + is dropped only for this count; the address and type below get the original
			// string.
			pdu.SmscInfoLength = 1 + smscNumberTmp.Length / 2 + ((smscNumberTmp.Length % 2 == 1) ? 1 : 0);

			pdu.SmscAddress = smscNumber;

			pdu.SmscAddressType = PduUtils.getAddressTypeFor(smscNumber);

			pdu.MessageReference = 0;

			pdu.Address = Recipient;

			pdu.ProtocolIdentifier = 0;

			// The DCS is computed only when the PDU doesn't report Binary; otherwise it is left
			// unchanged. Encoding picks the base value (0, 4 or 8, with custom falling back to 0)
			// and the message class ORs in 16 to 19, e.g. UCS2 with flash gives 8|16 = 24.
			if (!pdu.Binary)
			{
				int myDCS = 0;
				if (base.Encoding == Message.MessageEncodings.ENC7BIT)
				{
					myDCS = 0;
				}
				else if (base.Encoding == Message.MessageEncodings.ENC8BIT)
				{
					myDCS = 4;
				}
				else if (base.Encoding == Message.MessageEncodings.ENCUCS2)
				{
					myDCS = 8;
				}
				else if (base.Encoding == Message.MessageEncodings.ENCCUSTOM)
				{
					myDCS = 0;
				}
				if (DCSMessageClass == Message.MessageClasses.MSGCLASS_FLASH)
				{
					myDCS = myDCS | 16;
				}
				else if (DCSMessageClass == Message.MessageClasses.MSGCLASS_ME)
				{
					myDCS = myDCS | 17;
				}
				else if (DCSMessageClass == Message.MessageClasses.MSGCLASS_SIM)
				{
					myDCS = myDCS | 18;
				}
				else if (DCSMessageClass == Message.MessageClasses.MSGCLASS_TE)
				{
					myDCS = myDCS | 19;
				}
				pdu.DataCodingScheme = myDCS;
			}

			// Written as stored, so the -1 default reaches the PDU as -1.
			pdu.ValidityPeriod = this.validityPeriod;

			// The payload goes last, after address, DCS and validity are set; subclasses change
			// only this step.
			this.setAsPduPayload(pdu);
		}

		public override Message.MessageEncodings Encoding {
			get {	return base.Encoding; }
			set {
				Message.MessageEncodings encoding = value;
				// 8-bit is accepted only on OutboundBinaryMessage; other encodings pass straight
				// to the base.
				if (encoding == Message.MessageEncodings.ENC8BIT) {
					if (this is OutboundBinaryMessage)
						base.Encoding = encoding;
					else
						throw new System.SystemException("Cannot use 8-bit encoding with OutgoingMessage, use OutgoingBinaryMessage instead");
				} else {
					base.Encoding = encoding;
				}
			}
		}

		protected void copyTo(OutboundMessage msg)
		{
			// The base copy runs first, and the FlashSms line below then rewrites the message
			// class to flash or none. FailureCause is copied after MessageStatus, so a cause other
			// than NO_ERROR leaves the target FAILED.
			base.copyTo(msg);
			msg.Recipient = Recipient;
			msg.DispatchDate = DispatchDate;
			msg.ValidityPeriod = ValidityPeriod;
			msg.StatusReport = StatusReport;
			msg.FlashSms = FlashSms;
			msg.From = From;
			msg.MessageStatus = MessageStatus;
			msg.FailureCause = FailureCause;
			msg.RetryCount = RetryCount;
			msg.RefNo = RefNo;
		}
	}


	// This is only used for special cases such as WAP push messages.
	[Serializable]
	public class OutboundBinaryMessage : OutboundMessage {
		/// <summary>
		/// null until set; DataBytes and addDataBytes are the only writers here.
		/// </summary>
		private sbyte[] dataBytes;

		public virtual sbyte[] DataBytes {
			get {
				return dataBytes;
			}

			set {
				dataBytes = value;
				// Each assignment also forces 8-bit encoding, which the base setter allows only
				// for this class.
				this.Encoding = Message.MessageEncodings.ENC8BIT;
			}
		}


		///<summary>
		/// Sets the payload of the pdu to whatever content this message contains.
		///</summary>
		protected internal override void setAsPduPayload(SmsSubmitPdu pdu) {
			// Replaces the Text payload, since Text itself throws on this class.
			pdu.DataBytes = dataBytes;
		}

		/// <summary>
		/// The base constructor first sets 7-bit, and this line switches it to 8-bit.
		/// </summary>
		public OutboundBinaryMessage() {
			this.Encoding = Message.MessageEncodings.ENC8BIT;
		}

		public OutboundBinaryMessage(string myRecipient, sbyte[] bytes) {
			recipient = myRecipient;
			this.Encoding = Message.MessageEncodings.ENC8BIT;
			// DataBytes is assigned last and sets 8-bit again on its own.
			DataBytes = bytes;
		}

		/// <summary>
		/// Text and addText throw, so callers and ToString have to use DataBytes instead.
		/// </summary>
		public override String Text {
			get {
				throw new System.SystemException("getText() not supported");
			}

			set {
				throw new System.SystemException("setText() not supported");
			}
		}

		public override void addText(String s) {
			throw new System.SystemException("addText() not supported");
		}

		public virtual void addDataBytes(sbyte[] myDataBytes) {
			// Joins the existing bytes and the new ones in a new array, old bytes first; e.g. 3
			// bytes plus 2 gives 5. A null argument throws when data already exists, and otherwise
			// sets DataBytes to null.
			if (dataBytes != null) {
				sbyte[] tmp = new sbyte[dataBytes.Length + myDataBytes.Length];
				Array.Copy(dataBytes, 0, tmp, 0, dataBytes.Length);
				Array.Copy(myDataBytes, 0, tmp, dataBytes.Length, myDataBytes.Length);
				DataBytes = tmp;
			} else {
				DataBytes = myDataBytes;
			}
		}
	}

	// End class OutgoingBinaryMessage
}
