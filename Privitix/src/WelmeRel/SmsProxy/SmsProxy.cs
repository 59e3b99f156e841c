using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Timers;
using NLog;
using WelmeRel.Client;
using Privitix.Nmea.Command;
using Privitix.Sms;
using Privitix.Threading;
using Privitix.Sms.SmsLib;
using System.ComponentModel;

namespace WelmeRel.SmsProxy
{
	/// <summary>
	/// Ties a serial GSM modem to the tracking server. Inbound messages are polled, forwarded and
	/// then deleted. Server messages are sent through the modem.
	/// </summary>
	[Serializable()]
	public class SmsProxy : IDisposable	{

		//An Event/delegate for Messages coming in on the Phone
		public delegate void InboundMessageEvent(InboundMessage sms);
		//An Event/delegate for Messages leaving on the Phone
		public delegate void OutboundMessageEvent(OutboundMessage sms);

		//Server Events
		public event OutboundMessageEvent OnMessageToPhone = delegate(OutboundMessage a) { };
		public event InboundMessageEvent OnMessageToServer = delegate(InboundMessage a) { };

		public event EventHandler OnServerConnectionError = delegate(object a, EventArgs b) { };
		public event SmsProxyClient.ConnectedHandle OnServerConnected = delegate(SmsProxyClient a) { };
		public event SmsProxyClient.DisconnectedHandle OnServerDisconnected = delegate(SmsProxyClient a) { };

		//Phone Modem Events
		public event Phone.ConnectedHandle OnPhoneConnected = delegate(Phone a) { };
		public event Phone.DisconnectedHandle OnPhoneDisconnected = delegate(Phone a) { };
		public event EventHandler OnPhoneConnectionError = delegate(object a, EventArgs b) { };
		public event Phone.DeleteSMSErrorHandle OnDeleteSMSError = delegate(Phone a, InboundMessage b) { };
		public event Phone.SendSMSTimeOutHandle OnSendSMSTimeOutError = delegate(Phone a, OutboundMessage b) { };

		private const int m_pollIntervalMs = 10000;
		private static NLog.Logger m_nlog = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// The live server connection is excluded from serialization. The phone and configuration
		/// fields are not.
		/// </summary>
		[NonSerialized]
		private SmsProxyClient m_serverConnection = null;

		private Phone m_phone = null;
		private bool m_bDisposed = false;

		private System.Timers.Timer m_pollTimer = null;
		private bool m_bRunning = false;

		private SmsProxyConfiguration m_configuration = null;
		private string m_ConfigurationFilePath = "";

		public SmsProxy() {
			m_nlog.Info("Starting SmsProxy");

			// The config file always sits next to the executing assembly, whatever the working
			// directory.
			string executingDirectory = System.IO.Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).FullName;
			m_ConfigurationFilePath = executingDirectory + @"\WelmeRel.SmsProxy.config";

			m_nlog.Info("SmsProxy: Configuration file path: " + m_ConfigurationFilePath);

			m_configuration = new SmsProxyConfiguration(m_ConfigurationFilePath);

			// The file is read on construction, so Start() without arguments uses saved settings.
			LoadConfiguration();
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Finalization path does nothing extra. Only an explicit Dispose stops the proxy. The flag
		/// makes repeated Dispose calls harmless.
		/// </summary>
		void Dispose(bool disposing) {
			if (!m_bDisposed) {
				if (disposing) {
					Stop();
				}

				m_bDisposed = true;
			}
		}

		public SmsProxyConfiguration Configuration {
			get {
				return m_configuration;
			}
			set {
				// Replacing the configuration stops a running proxy and does not restart it. The
				// new settings apply on the next Start.
				if (IsRunning)
					Stop();
				m_configuration = value;
			}
		}

		public bool IsRunning {
			get { return m_bRunning; }
		}

		public bool IsPhoneConnected {
			get {
				bool connected = false;

				if (m_phone != null) {
					connected = m_phone.IsConnected;
				}

				return connected;
			}
		}

		public bool IsServerConnected {
			get {
				bool connected = false;

				if (m_serverConnection != null) {
					connected = m_serverConnection.IsConnected;
				}

				return connected;
			}
		}

		/// <summary>
		/// Starts the SMS proxy.
		/// </summary>
		/// <param name="strServerAddress">The remote server the software connects to.</param>
		/// <param name="iServerPort">The port number for the connection.</param>
		/// <param name="strUsername">The username to use for the connection.</param>
		/// <param name="strPassword">The password to use for the connection.</param>
		/// <param name="portInfo">The Serial port info object for the modem</param>
		/// <param name="strSimPinCode">The Sim pin code for the phone SIM.</param>
		public void Start(
			string strServerAddress,
			int iServerPort,
			string strUsername,
			string strPassword,
			SerialConnection.SerialPortInfo portInfo,
			int iBaudRate,
			int iSerialPortReadTimeout,
			string strSimPinCode,
			int iPollingFrequency
			) {
			m_configuration.ServerAddress = strServerAddress;
			m_configuration.ServerPort = iServerPort;
			m_configuration.UserName = strUsername;
			m_configuration.Password = strPassword;
			m_configuration.BaudRate = iBaudRate;
			m_configuration.SerialPortReadTimeout = iSerialPortReadTimeout;
			m_configuration.SerialPortInfo = portInfo;
			m_configuration.SimPinCode = strSimPinCode;
			m_configuration.PollingFrequency = iPollingFrequency;

			// A non-positive baud rate keeps the port's own MaxBaudRate. The overload below passes
			// -1 for exactly that.
			if (iBaudRate > 0)
				m_configuration.SerialPortInfo.MaxBaudRate = iBaudRate;

			Start();
		}

		public void Start(
			string strServerAddress,
			int iServerPort,
			string strUsername,
			string strPassword,
			SerialConnection.SerialPortInfo portInfo,
			int iBaudRate,
			int iSerialPortReadTimeout,
			string strSimPinCode
			)
		{
			// Without a polling argument the default of 10000 ms is stored.
			Start(strServerAddress, iServerPort, strUsername, strPassword, portInfo, iBaudRate, iSerialPortReadTimeout, strSimPinCode, m_pollIntervalMs);
		}

		public void Start(
			string strServerAddress,
			int iServerPort,
			string strUsername,
			string strPassword,
			SerialConnection.SerialPortInfo portInfo,
			int iSerialPortReadTimeout,
			string strSimPinCode
			)
		{
			Start(strServerAddress, iServerPort, strUsername, strPassword, portInfo, -1, iSerialPortReadTimeout, strSimPinCode);
		}

		/// <summary>
		/// Starts the SMS proxy.
		/// </summary>
		public void Start() {
			// Stop first in case sms proxy is running
			Stop();

			m_nlog.Info("Starting SMS Proxy..");

			//Phone event handlers
			m_phone = new Phone();
			m_phone.Connected += new WelmeRel.SmsProxy.Phone.ConnectedHandle(m_phoneConnection_Connected);
			m_phone.Disconnected += new WelmeRel.SmsProxy.Phone.DisconnectedHandle(m_phoneConnection_Disconnected);
			m_phone.DeleteSMSError += new WelmeRel.SmsProxy.Phone.DeleteSMSErrorHandle(m_phoneDeleteSMS_DeleteSMSError);
			m_phone.SendSMSTimeOut += new WelmeRel.SmsProxy.Phone.SendSMSTimeOutHandle(m_phoneSendSMS_SendSMSTimeOut);

			//Connect to Phone Modem
			try {
				m_phone.Connect(m_configuration.SerialPortInfo, m_configuration.SerialPortReadTimeout);
			}
			catch (Exception ex) { 
				// Any modem failure is wrapped so callers see a single connection exception type,
				// with the cause as inner exception.
				throw new GateConnectException("Modem connection failed", ex);
			}

			// Connect may return without throwing yet leave the port closed, so the state is
			// checked explicitly.
			if (!m_phone.IsConnected) {
				throw new GateConnectException("Failed to open Phone connection");
			}

			// The phone must be connected before the server connection is made, so a modem failure
			// never opens a server session.
			m_serverConnection = new SmsProxyClient(m_configuration.ServerAddress, m_configuration.ServerPort, m_configuration.UserName, m_configuration.Password, true);
			m_serverConnection.Connected += new SmsProxyClient.ConnectedHandle(m_serverConnection_Connected);
			m_serverConnection.Disconnected += new SmsProxyClient.DisconnectedHandle(m_serverConnection_Disconnected);
			m_serverConnection.MessageFromServer += new WelmeRel.Client.SmsProxyClient.MessageFromServerHandle(m_serverConnection_MessageFromServer);
			m_serverConnection.ConnectionError += new WelmeRel.Client.SmsProxyClient.ConnectionErrorHandle(m_serverConnection_ConnectionError);
			
			//Set up the message connection for when a message comes in from the phone to the server"UserToServer"
			OnMessageToServer += new InboundMessageEvent(m_removeMessageFromPhone);

			m_serverConnection.Connect(true);


			//Start the pollling rutine
			m_pollTimer = new System.Timers.Timer(); 

			m_pollTimer.Interval = m_configuration.PollingFrequency;
			// AutoReset is off and the handler restarts the timer only after m_PollSms returns, so
			// polls never overlap, and a slow modem read stretches the gap instead of queuing
			// polls. The gap is the configured PollingFrequency.
			m_pollTimer.AutoReset = false;
			m_pollTimer.Elapsed += delegate(object a, ElapsedEventArgs b) {
				m_PollSms();
				m_pollTimer.Start();
			};
			m_pollTimer.Start();

			// Set last, so IsRunning stays false if any earlier step throws. Objects created
			// before the throw are released by the next Stop.
			m_bRunning = true;
		}

		private void m_removeMessageFromPhone(InboundMessage sms) {
			bool success = false;
			try {
				// Up to three delete attempts, 500 ms apart. A false result and an exception are
				// both treated as failure. The sleep also runs after the third failure, so a fully
				// failed delete takes about 1.5 s before DeleteSMSError is raised.
				for (int i = 0; i < 3; i++) {
					try {
						if (m_phone.DeleteSMS(sms)) {
							success = true;
							break;
						}
					}
					catch {
						m_nlog.Error("Error when deleting SMS, attempt {0}.", i+1);
					}
					
					Thread.Sleep(500);			
				}

				if (!success) {
					m_phoneDeleteSMS_DeleteSMSError(m_phone, sms);
				}
			}
			catch (LockTimeoutException) {
			}
		}

		#region Server Events Handling

		private void m_serverConnection_Connected(SmsProxyClient conn) {
			OnServerConnected(conn);
		}
				
		private void m_serverConnection_Disconnected(SmsProxyClient conn) {			
			OnServerDisconnected(conn);
		}

		private void m_serverConnection_ConnectionError(SmsProxyClient conn, Exception ex) {			
			// The error is forwarded without its exception and with null EventArgs. Subscribers
			// must not read the arguments.
			OnServerConnectionError(this, null);
		}
		
		#endregion

		#region Phone Modem Connection Events Handling

		private void m_phoneConnection_Connected(Phone conn) {
			OnPhoneConnected(conn);
		}
		private void m_phoneConnection_Disconnected(Phone conn) {
			OnPhoneDisconnected(conn);
		}
		private void m_phoneConnection_ConnectionError(Phone conn, Exception ex) {
			// The phone, not this proxy, is passed as sender.
			OnPhoneConnectionError(conn, null);
		}
		private void m_phoneDeleteSMS_DeleteSMSError(Phone phone, InboundMessage sms) {
			OnDeleteSMSError(phone, sms);
		}
		private void m_phoneSendSMS_SendSMSTimeOut(Phone phone, OutboundMessage sms) {
			OnSendSMSTimeOutError(phone, sms);
		}

		#endregion
		
		public void Stop() {
			m_nlog.Info("Stopping Sms Proxy..");

			// The flag is cleared before teardown, so IsRunning is false while connections are
			// being closed.
			m_bRunning = false;

			// Stop the polling timer
			if (m_pollTimer != null) {
				m_pollTimer.Stop();
				m_pollTimer = null;
			}

			//Close the server connection if it still mounted
			if (m_serverConnection != null) {
				// Disconnect runs before the handlers are detached, so subscribers still receive
				// the final Disconnected event.
				m_serverConnection.Disconnect();
				m_serverConnection.Disconnected -= new SmsProxyClient.DisconnectedHandle(m_serverConnection_Disconnected);
				m_serverConnection.Connected -= new SmsProxyClient.ConnectedHandle(m_serverConnection_Connected);
				m_serverConnection.ConnectionError -= new WelmeRel.Client.SmsProxyClient.ConnectionErrorHandle(m_serverConnection_ConnectionError);
				m_serverConnection.MessageFromServer -= new WelmeRel.Client.SmsProxyClient.MessageFromServerHandle(m_serverConnection_MessageFromServer);

				//Set to null after resources released
				m_serverConnection = null;
			}

			//Remove the event handler that passes the SMS from Phone to Server
			OnMessageToServer -= new InboundMessageEvent(m_removeMessageFromPhone);

			//Close the Phone Connection if active
			if (m_phone != null) {
				// Same order as for the server: disconnect first, then detach, then drop the
				// reference.
				m_phone.Disconnect();
				m_phone.Connected -= new WelmeRel.SmsProxy.Phone.ConnectedHandle(m_phoneConnection_Connected);
				m_phone.Disconnected -= new WelmeRel.SmsProxy.Phone.DisconnectedHandle(m_phoneConnection_Disconnected);
				m_phone.DeleteSMSError -= new WelmeRel.SmsProxy.Phone.DeleteSMSErrorHandle(m_phoneDeleteSMS_DeleteSMSError);
				m_phone.SendSMSTimeOut -= new WelmeRel.SmsProxy.Phone.SendSMSTimeOutHandle(m_phoneSendSMS_SendSMSTimeOut);
				m_phone = null;
			}

		}

		private void m_serverConnection_MessageFromServer(SmsProxyClient conn, ProxyMessageCmdBuilder msg) {
			m_nlog.Trace("Enter m_serverConnection_MessageFromServer. Message: {0}", msg.Message);

			// WelmeRel Server only accepts unicode strings in it's commands. So therefore the message is
			// received as a unicode string. We try to find a suitable encoding to be used with the modem.
			Privitix.Sms.SmsLib.Message.MessageEncodings encoding = Privitix.Sms.SmsLib.Message.MessageEncodings.ENC7BIT;
			// If detection throws, the preset GSM 7-bit encoding is kept and the message is still
			// sent.
			try{
				SMSEncodingDetector encodingDetector = new SMSEncodingDetector();
				encoding = encodingDetector.GetOutgoingSMSMessageEncoding(msg.Message);
			}
			catch (SmsEncodingException ex)
			{
				m_nlog.ErrorException(ex.GetType().ToString(), ex);
				m_nlog.Error("Could not find a suitable encoding for the outgoing SMS message text {0}. Defaulting to GSM 7-bit encoding and sending anyway.", msg.Message);
			}

			OutboundMessage outBoundMessage = null;
			try {
				outBoundMessage = new OutboundMessage(msg.ClientAddress, msg.Message);

				outBoundMessage.Encoding = encoding;
				m_SmsToPhone(outBoundMessage);
			} catch(TimeoutException ex) {
				if(outBoundMessage != null) {
					m_nlog.ErrorException("Time out when sending outbound sms to recipient " + outBoundMessage.Recipient + ".", ex);

					// Raise an event for a SMS send timeout error so a client gui can be notified
					m_phoneSendSMS_SendSMSTimeOut(m_phone, outBoundMessage);
				}
				// The timeout event is raised first so a GUI can react, then the exception is
				// rethrown to the server connection's caller.
				throw;
			} catch (Exception ex) {
				m_nlog.ErrorException("Error when sending sms", ex);
				throw;
			}
		}

		private void m_PollSms() {
			try {
				List<InboundMessage> colMessages = new List<InboundMessage>();
				// Get all the SMS from the phone
				colMessages = m_phone.GetAllSMS();

				//Loop through each message
				foreach (InboundMessage sms in colMessages) {

					// A missing originator is logged as "[null]" instead of failing the format
					// call.
					string sender = sms.Originator ?? "[null]";
					string message = "";

					//If this is a binary SMS, do not write it to the log. Binary SMSes can
					//greatly dissipate the log file which could be hard to view later on.
					if (sms is InboundBinaryMessage) {
						// Binary content is replaced by a marker so raw data never reaches the
						// Info log.
						message = "[BINARY SMS]";
					} else if (sms is UnknownMessage) {
						m_nlog.Debug("Found unknown message {0}", sms);
					} else {
						message = sms.Text;
					}

					// Only a null Text becomes "[null]" here. An unknown message keeps the empty
					// string, so it is logged as an empty message.
					message = message ?? "[null]";

					m_nlog.Info("SMS: from: {0}, Message: {1}", sender, message);
					m_nlog.Debug("{0}", sms);

					//Pass the SMS to the server
					try {
						// Only GateCommandException is contained per message. Other failures end
						// the whole batch and fall to the handlers below.
						m_SmsToServer(sms);
					} catch (GateCommandException ex) {
						m_nlog.ErrorException("Error Processing SMS on Server", ex);
					}
				}

				// Reconnect silently when more than 50 messages were read
				if (colMessages.Count > 50) {
					m_phone.SilentConnect(m_configuration.SerialPortInfo, m_configuration.SerialPortReadTimeout);
				}
			}
			catch (LockTimeoutException ex) {
				m_nlog.ErrorException(ex.GetType().ToString(), ex);
				m_nlog.Error("Trace: " + ex.StackTrace);				
			}
			catch (GateException ex) {
				m_nlog.ErrorException(ex.GetType().ToString(), ex);
				m_serverConnection_ConnectionError(m_serverConnection, ex);
			}
			catch (IOException ex) {
				m_nlog.ErrorException(ex.GetType().ToString(), ex);
				m_phoneConnection_ConnectionError(m_phone, ex);
			}
			catch (InvalidOperationException ex) {
				m_nlog.ErrorException(ex.GetType().ToString(), ex);
				m_phoneConnection_ConnectionError(m_phone, ex);
			}
			catch (UnauthorizedAccessException ex) {
				m_nlog.ErrorException(ex.GetType().ToString(), ex);
				m_phoneConnection_ConnectionError(m_phone, ex);
			}
			catch (Exception ex) {
				m_nlog.ErrorException(ex.GetType().ToString(), ex);
				m_nlog.Error("Trace: " + ex.StackTrace);
			}
		}

		/// <summary>
		/// Passes the sms to phone.
		/// </summary>
		/// <param name="sms">The SMS to be passed.</param>
		private void m_SmsToPhone(OutboundMessage sms) {
			try {
				m_nlog.Debug("SMS->Phone");
				m_nlog.Debug(sms.ToString());

				//Check that the modem is still connected, try to re-connect if not
				if (!m_phone.IsConnected) {
					// If the modem dropped, one reconnect is tried before sending. Connect
					// failures propagate like send failures.
					m_phone.Connect(m_configuration.SerialPortInfo, m_configuration.SerialPortReadTimeout);
				}

				m_phone.SendSMS(sms);

				// Raised only after SendSMS returns without throwing.
				OnMessageToPhone(sms);
			} catch (Exception ex) {
				m_nlog.Error("Error sending SMS to Phone = {0}, SMS = {1}", m_phone, sms);
				m_nlog.ErrorException(ex.GetType().ToString(), ex);
				throw;
			}
		}

		/// <summary>
		/// Passes the SMS to server.
		/// </summary>
		/// <param name="sms">The SMS to be passed.</param>
		private void m_SmsToServer(InboundMessage sms) {

			ProxyMessageCmdBuilder cmd = null;

			m_nlog.Debug("SMS->Server");
			m_nlog.Debug(sms.ToString());

			if (sms is InboundBinaryMessage) {
				InboundBinaryMessage binSms = (InboundBinaryMessage)sms;

				// Only a binary message with data builds a command. Its decoded text is passed on
				// in place of plain text.
				if (binSms.DataBytes != null) {
					string hexCoded = binSms.DecodedText;

					// The timestamp is sent only when the modem reported one. Otherwise the
					// builder without a date is used.
					cmd = (binSms.Date.HasValue ? new ProxyMessageCmdBuilder(binSms.Originator, hexCoded, binSms.Date.Value) : new ProxyMessageCmdBuilder(binSms.Originator, hexCoded));

				}
			} else {
				string text = sms.Text;

				cmd = sms.Date.HasValue
					? new ProxyMessageCmdBuilder(sms.Originator, text, sms.Date.Value)
					: new ProxyMessageCmdBuilder(sms.Originator, text);
			}

			try {
				m_serverConnection.ExecuteCommand(cmd);
				OnMessageToServer(sms);
			} catch (Exception e) {
				m_nlog.ErrorException("SmsToServer: ExecuteCommand failed", e);
				// The server's failures go on to the poll's handlers.
				if (e is GateException)
					throw;
			}
		}

		/// <summary>
		/// Executes the AT command.
		/// </summary>
		/// <param name="strATCommand">The AT command.</param>
		/// <returns>The response from the phone</returns>
		public string ExecuteATCommand(string strATCommand) {
			// Goes straight to the modem, so it needs a Phone created by Start.
			return m_phone.ExectuteATCommand(strATCommand);
		}

		/// <summary>
		/// Loads the configuration.
		/// </summary>
		public bool LoadConfiguration() {
			return m_configuration.LoadConfiguration();
		}

		/// <summary>
		/// Loads the configuration from the specified SmsProxyConfiguration object.
		/// </summary>
		/// <param name="smsProxyConfiguration"></param>
		public void LoadConfiguration(SmsProxyConfiguration smsProxyConfiguration) {
			m_configuration.LoadConfiguration(smsProxyConfiguration);

		}

		/// <summary>
		/// Loads the configuration.
		/// </summary>
		/// <param name="strServerAddress">The remote server the software connects to.</param>
		/// <param name="iServerPort">The port number for the connection.</param>
		/// <param name="strUsername">The username to use for the connection.</param>
		/// <param name="strPassword">The password to use for the connection.</param>
		/// <param name="strSimPinCode">The Sim pin code for the phone SIM.</param>
		/// <param name="iBaudRate">The baud rate used for the connection.</param>
		/// <param name="strSerialPortName">The com port.</param>
		/// <param name="strSerialPortDescription">The serial port description.</param>
		/// <param name="iSerialPortMaxBaudRate">The max serial port connection speed allowed for the connection.</param>
		/// <param name="iPollingFrequency">The polling frequency.</param>
		public void LoadConfiguration(string strServerAddress, 
			int iServerPort, 
			string strUsername, 
			string strPassword, 
			string strSimPinCode, 
			int iBaudRate, 
			string strSerialPortName,
			string strSerialPortDescription,
			int iSerialPortMaxBaudRate,
			int iSerialPortReadTimeout,
			int iPollingFrequency
			) {
			m_configuration.LoadConfiguration(strServerAddress, iServerPort, strUsername, strPassword, strSimPinCode, iBaudRate, strSerialPortName, strSerialPortDescription, iSerialPortMaxBaudRate, iSerialPortReadTimeout, iPollingFrequency);
		}

		public void LoadConfiguration(string strServerAddress,
			int iServerPort,
			string strUsername,
			string strPassword,
			string strSimPinCode,
			int iBaudRate,
			string strSerialPortName,
			string strSerialPortDescription,
			int iSerialPortMaxBaudRate,
			int iSerialPortReadTimeout)
		{
			// Without a polling argument the default of 10000 ms is loaded.
			LoadConfiguration(strServerAddress, iServerPort, strUsername, strPassword, strSimPinCode, iBaudRate, strSerialPortName, strSerialPortDescription, iSerialPortMaxBaudRate, iSerialPortReadTimeout, m_pollIntervalMs);
		}

		public void SaveConfiguration(
			string strServerAddress,
			int iServerPort,
			string strUsername,
			string strPassword,
			SerialConnection.SerialPortInfo portInfo,
			int iBaudRate,
			int iSerialPortReadTimeout,
			string strSimPinCode,
			int iPollingFrequency
			) {
			// With no configuration object nothing is stored and no error is raised.
			if (m_configuration != null) {
				// The values are first loaded into memory, replacing the current configuration,
				// and then written to the file. The port's name, description and maximum baud rate
				// are stored separately.
				m_configuration.LoadConfiguration(strServerAddress, iServerPort, strUsername, strPassword, strSimPinCode,
					iBaudRate, portInfo.Name, portInfo.Description, portInfo.MaxBaudRate, iSerialPortReadTimeout, iPollingFrequency);
				m_configuration.SaveConfiguration();
			}
		}

		public void SaveConfiguration(
			string strServerAddress,
			int iServerPort,
			string strUsername,
			string strPassword,
			SerialConnection.SerialPortInfo portInfo,
			int iBaudRate,
			int iSerialPortReadTimeout,
			string strSimPinCode
			) {
			// Without a polling argument the default of 10000 ms is saved.
			SaveConfiguration(strServerAddress, iServerPort, strUsername, strPassword, portInfo, iBaudRate, iSerialPortReadTimeout, strSimPinCode, m_pollIntervalMs);
		}

		/// <summary>
		/// Saves the current configuration from memory, makes the configuration persistent.
		/// </summary>
		public void SaveConfiguration() {
			if (m_configuration != null) {
				m_configuration.SaveConfiguration();
			}
		}

		/// <summary>
		/// Uses the current stored port settings. A lock timeout is turned into the proxy's own
		/// exception type, keeping only the message text.
		/// </summary>
		public void ConnectPhone() {
			try {
				m_phone.Connect(m_configuration.SerialPortInfo, m_configuration.SerialPortReadTimeout);
			}
			catch (LockTimeoutException ex) {
				throw new SmsProxyLockTimeOutException(ex.Message);
			}
		}
	}
}
