using System;
using System.Globalization;

using Privitix.Text;

namespace Privitix.Nmea.Command
{
	/// <summary>
	/// One SMS as a command, used both ways: the relay sends each received SMS to the server with
	/// it, and the server sends the messages to send out with it. On the wire it is
	/// "$FRCMD,PROXYMESSAGE,n" followed by the FRVAL arguments "ClientAddress" (the phone number),
	/// "Message" (the text) and, when known, "Date" (the SMS time, "yyyy-MM-ddTHH:mm:ss").
	/// </summary>
	public class ProxyMessageCmdBuilder
	{
		public const string COMMAND_NAME = "PROXYMESSAGE";
		public const string KEY_CLIENT_ADDRESS = "ClientAddress";
		public const string KEY_MESSAGE = "Message";
		public const string KEY_DATE = "Date";
		const string m_strDateFormat = "yyyy-MM-ddTHH:mm:ss";

		private string m_strClientAddress = null;
		private string m_strMessage = null;
		private DateTime? m_date = null;

		public ProxyMessageCmdBuilder(string clientAddress, string message)
		{
			m_strClientAddress = clientAddress;
			m_strMessage = message;
		}

		public ProxyMessageCmdBuilder(string clientAddress, string message, DateTime date)
			: this(clientAddress, message)
		{
			m_date = date;
		}

		/// <summary>
		/// Reads a received message command. Throws FormatException when the client address or
		/// the message is missing or a value is malformed.
		/// </summary>
		public ProxyMessageCmdBuilder(GenericCmd cmd)
		{
			TemplateVariable varAddress = cmd.GetValue(KEY_CLIENT_ADDRESS);
			TemplateVariable varMessage = cmd.GetValue(KEY_MESSAGE);
			TemplateVariable varDate = cmd.GetValue(KEY_DATE);
			if (varAddress == null || varMessage == null)
				throw new FormatException("Message command without client address or message: " + cmd);
			m_strClientAddress = varAddress.Value;
			m_strMessage = varMessage.Value;
			if (varDate != null)
				m_date = DateTime.ParseExact(varDate.Value, m_strDateFormat, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The phone number the SMS came from or goes to.
		/// </summary>
		public string ClientAddress
		{
			get { return m_strClientAddress; }
		}

		/// <summary>
		/// The message text.
		/// </summary>
		public string Message
		{
			get { return m_strMessage; }
		}

		/// <summary>
		/// The SMS time, or null when not known.
		/// </summary>
		public DateTime? Date
		{
			get { return m_date; }
		}

		/// <summary>
		/// True when the command is a message command (not a return).
		/// </summary>
		public static bool IsProxyMessageCmd(GenericCmd cmd)
		{
			return cmd != null && !cmd.IsReturn && cmd.Name == COMMAND_NAME;
		}

		/// <summary>
		/// The command to send; <see cref="GenericCmd.ToSentences"/> gives its sentences.
		/// </summary>
		public GenericCmd ToCommand()
		{
			GenericCmd cmd = new GenericCmd(COMMAND_NAME, false);
			cmd.AddValue(new TemplateVariable(KEY_CLIENT_ADDRESS, m_strClientAddress, typeof(string)));
			cmd.AddValue(new TemplateVariable(KEY_MESSAGE, m_strMessage, typeof(string)));
			if (m_date.HasValue)
				cmd.AddValue(new TemplateVariable(KEY_DATE, m_date.Value.ToString(m_strDateFormat, CultureInfo.InvariantCulture), typeof(DateTime)));
			return cmd;
		}

		public override string ToString()
		{
			return COMMAND_NAME + " " + m_strClientAddress + " " + m_strMessage;
		}
	}
}
