/*
 * Exposes an SMS proxy as a remotable object that other application domains or processes can
 * start, stop, configure and test, and whose events they can subscribe to. The constructor creates
 * the proxy and subscribes private handlers to its events. Each handler logs the event and relays
 * it through Raise to this class's public events, except phone connection errors, which trigger a
 * reconnect instead. Every configuration load or save runs under one shared lock, and the remoting
 * lease never expires. Dispose disposes the proxy and resets all public events to their
 * placeholder handlers.
 */
using System;
using System.Diagnostics;

namespace WelmeRel.SmsProxyRemotable
{
    public class SmsProxyRemotable : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Created in the constructor and owned by this instance; every operation delegates to it,
        /// and Dispose disposes it.
        /// </summary>
        WelmeRel.SmsProxy.SmsProxy m_smsProxy;

        public delegate void DefaultDelegate(string message);
        public delegate void MessageDelegate(string strNr, string strTxt);
        public delegate void OutboundMessageEvent(Privitix.Sms.SmsLib.OutboundMessage sms);
        public delegate void InboundMessageEvent(Privitix.Sms.SmsLib.InboundMessage sms);

        /// <summary>
        /// Each event starts with an empty handler, so it is never null and its invocation list
        /// always holds at least that one entry. HasListener depends on this, and
        /// RemoveEventListeners puts the placeholders back.
        /// </summary>
        public event DefaultDelegate OnProxyStarted = delegate(string a) { };
        public event DefaultDelegate OnProxyStopped = delegate(string a) { };
        public event SmsProxy.SmsProxy.OutboundMessageEvent OnMessageToPhone = delegate(Privitix.Sms.SmsLib.OutboundMessage a) { };
        public event SmsProxy.SmsProxy.InboundMessageEvent OnMessageToServer = delegate(Privitix.Sms.SmsLib.InboundMessage a) { };
        public event EventHandler OnServerConnectionError = delegate(object a, EventArgs b) { };
        public event DefaultDelegate OnServerConnected = delegate(string a) { };
        public event DefaultDelegate OnServerDisconnected = delegate(string a) { };
        public event SmsProxy.Phone.ConnectedHandle OnPhoneConnected = delegate(SmsProxy.Phone a) { };
        public event SmsProxy.Phone.DisconnectedHandle OnPhoneDisconnected = delegate(SmsProxy.Phone a) { };
        public event EventHandler OnPhoneConnectionError = delegate(object a, EventArgs b) { };
        public event SmsProxy.Phone.DeleteSMSErrorHandle OnPhoneDeleteSMSError = delegate(SmsProxy.Phone a, Privitix.Sms.SmsLib.InboundMessage b) { };
        public event SmsProxy.Phone.SendSMSTimeOutHandle OnPhoneSendSMSTimeOutError = delegate(SmsProxy.Phone a, Privitix.Sms.SmsLib.OutboundMessage b) { };

        NLog.Logger m_nlog = NLog.LogManager.GetCurrentClassLogger();

        private bool bIsDisposed = false;

        System.Timers.Timer m_phoneReconnectTimer = null;

        /// <summary>
        /// Shared by every configuration load and save so that they cannot interleave.
        /// </summary>
        private object m_configurationLockObject = new object();

        public SmsProxyRemotable()
        {
            m_nlog.Info("SmsProxyRemotable: Creating sms proxy");
            // The proxy has to exist before its events can be hooked up on the following lines.
            m_smsProxy = new WelmeRel.SmsProxy.SmsProxy();
            m_nlog.Info("SmsProxyRemotable: Hooking up event handlers");
            m_smsProxy.OnMessageToPhone += new WelmeRel.SmsProxy.SmsProxy.OutboundMessageEvent(MessageToPhoneHandler);
            m_smsProxy.OnMessageToServer += new WelmeRel.SmsProxy.SmsProxy.InboundMessageEvent(MessageToServerHandler);
            m_smsProxy.OnServerConnectionError += new EventHandler(ServerConnectionErrorHandler);
            m_smsProxy.OnServerConnected +=new WelmeRel.Client.SmsProxyClient.ConnectedHandle(ServerConnectedHandler);
            m_smsProxy.OnServerDisconnected += new WelmeRel.Client.SmsProxyClient.DisconnectedHandle(ServerDisconnectedHandler);
            m_smsProxy.OnPhoneConnected += new WelmeRel.SmsProxy.Phone.ConnectedHandle(PhoneConnectedHandler);
            m_smsProxy.OnPhoneDisconnected += new WelmeRel.SmsProxy.Phone.DisconnectedHandle(PhoneDisconnectedHandler);
            m_smsProxy.OnPhoneConnectionError += new EventHandler(PhoneConnectionErrorHandler);
            m_smsProxy.OnDeleteSMSError += new WelmeRel.SmsProxy.Phone.DeleteSMSErrorHandle(PhoneDeleteSMSErrorHandler);
            m_smsProxy.OnSendSMSTimeOutError += new WelmeRel.SmsProxy.Phone.SendSMSTimeOutHandle(PhoneSendSMSTimeOutErrorHandler);
        }

        /// <summary>
        /// A running proxy is stopped first, and it is not restarted afterwards. The return value
        /// comes straight from the proxy's own LoadConfiguration.
        /// </summary>
        public bool LoadConfiguration()
        {
            bool bRes = false;
            if (IsRunning)
            {
                Stop();
            }
            // The TimedLock is released when the using block disposes it, even if the load throws.
            using (Privitix.Threading.TimedLock lockMe = Privitix.Threading.TimedLock.Lock(m_configurationLockObject))
            {
                bRes = m_smsProxy.LoadConfiguration();
            }
            return bRes;
        }

        public void LoadConfiguration(WelmeRel.SmsProxy.SmsProxyConfiguration smsProxyConfiguration)
        {
            // A null configuration is ignored without any error, and the current configuration
            // stays as it is.
            if (smsProxyConfiguration != null)
            {
                using (Privitix.Threading.TimedLock lockMe = Privitix.Threading.TimedLock.Lock(m_configurationLockObject))
                {
                    m_smsProxy.LoadConfiguration(smsProxyConfiguration);
                }
            }
        }

        /// <summary>
        /// Unlike the parameterless overload, this one does not stop a running proxy before loading
        /// the values.
        /// </summary>
        public void LoadConfiguration(string strServerAddress, int iServerPort, string strUsername, string strPassword, string strSimPinCode,
            int iBaudRate, string strSerialPortName, string strSerialPortDescription, int iSerialPortMaxBaudRate, int iSerialPortReadTimeout)
        {
            using (Privitix.Threading.TimedLock lockMe = Privitix.Threading.TimedLock.Lock(m_configurationLockObject))
            {
                m_smsProxy.LoadConfiguration(strServerAddress, iServerPort, strUsername, strPassword, strSimPinCode,
                    iBaudRate, strSerialPortName, strSerialPortDescription, iSerialPortMaxBaudRate, iSerialPortReadTimeout);
            }
        }

        public void Start(string serverAddress, int serverPort, string userName, string password, WelmeRel.SmsProxy.SerialConnection.SerialPortInfo serialPortInfo, int baudrate, int serialPortReadTimeout, string simPinCode)
        {
            // Start only acts when the proxy is not already running; a second call just logs and
            // returns.
            if (m_smsProxy.IsRunning == false)
            {
                // The password is written as "***" and the SIM PIN is left out, so neither secret
                // reaches the log.
                m_nlog.Info("Starting SmsProxy with values " + serverAddress + "," + serverPort + "," + userName + "," + "***" + ", PortInfo(Name:" + serialPortInfo.Name + ", Description:" + serialPortInfo.Description + ", MaxBaudRate:" + serialPortInfo.MaxBaudRate + "), " + baudrate + ", SerialPortReadTimeout:" + serialPortReadTimeout);

                m_smsProxy.Start(serverAddress, serverPort, userName, password, serialPortInfo, baudrate, serialPortReadTimeout, simPinCode);
                // Saving after a successful Start persists the values the proxy was started with.
                // OnProxyStarted is raised only once the save has finished.
                using (Privitix.Threading.TimedLock lockMe = Privitix.Threading.TimedLock.Lock(m_configurationLockObject))
                {
                    m_smsProxy.SaveConfiguration();
                }
                Raise(OnProxyStarted, "Proxy started");
            }
            else
            {
                m_nlog.Info("SmsProxy was already started.");
            }
        }

        private void SaveConfiguration()
        {
            m_nlog.Info("Saving configuration.");
            using (Privitix.Threading.TimedLock lockMe = Privitix.Threading.TimedLock.Lock(m_configurationLockObject))
            {
                m_smsProxy.SaveConfiguration();
            }
        }

        /// <summary>
        /// The values are loaded into the proxy and then saved, both under one lock, so no other
        /// configuration call can slip in between. A running proxy is not stopped or restarted
        /// here.
        /// </summary>
        public void SaveConfiguration(string strServerAddress, int iServerPort, string strUsername, string strPassword, WelmeRel.SmsProxy.SerialConnection.SerialPortInfo portInfo, int iBaudRate, int iSerialPortReadTimeout, string strSimPinCode)
        {
            using (Privitix.Threading.TimedLock lockMe = Privitix.Threading.TimedLock.Lock(m_configurationLockObject))
            {
                // The port info is split into name, description and maximum baud rate to match the
                // flat LoadConfiguration overload. portInfo has to be non-null at this point.
                m_smsProxy.LoadConfiguration(strServerAddress, iServerPort, strUsername, strPassword, strSimPinCode, iBaudRate,
                    portInfo.Name, portInfo.Description, portInfo.MaxBaudRate, iSerialPortReadTimeout);
                m_smsProxy.SaveConfiguration();
            }
        }

        public void Stop()
        {
            // If the proxy is not running, nothing happens and OnProxyStopped is not raised, so
            // extra calls do no harm.
            if (m_smsProxy.IsRunning)
            {
                m_nlog.Info("Stopping SmsProxy..");
                m_smsProxy.Stop();
                Raise(OnProxyStopped, "Proxy stopped");
            }
        }

        public string ExecuteATCommand(string strATCommand)
        {
            m_nlog.Info("ExecuteATCommand " + strATCommand);
            return m_smsProxy.ExecuteATCommand(strATCommand);
        }

        /// <summary>
        /// Raises an event to each subscriber in turn. A subscriber that fails, such as a client
        /// that went away without unsubscribing, is logged and passed over, so it keeps neither the
        /// other subscribers nor the relay's own handlers after this one from running. An event
        /// caught empty while RemoveEventListeners puts its placeholder back is passed over.
        /// </summary>
        private void Raise(Delegate handlers, params object[] args)
        {
            // Events are normally never null because of their placeholders; this check covers the
            // short window inside RemoveEventListeners.
            if (handlers == null)
                return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    // DynamicInvoke checks the argument count and types at run time. For example,
                    // Raise(OnPhoneConnected, phone) passes a single Phone argument to each
                    // handler.
                    handler.DynamicInvoke(args);
                }
                catch (Exception ex)
                {
                    // DynamicInvoke wraps an exception thrown by a handler in a
                    // TargetInvocationException, so the inner exception's message is logged when
                    // there is one.
                    m_nlog.Error("Subscriber " + handler.Method.Name + " failed: " + (ex.InnerException ?? ex).Message);
                }
            }
        }

        private void MessageToPhoneHandler(Privitix.Sms.SmsLib.OutboundMessage sms)
        {
            // A null recipient is logged as "[null]", and a binary message is logged as "[BINARY
            // SMS]" rather than its content. Subscribers still receive the original sms object.
            string strNr = sms.Recipient ?? "[null]";
            string strTxt = "";

            if (sms is Privitix.Sms.SmsLib.OutboundBinaryMessage)
            {
                strTxt = "[BINARY SMS]";
            }
            else
            {
                strTxt = sms.Text ?? "[null]";
            }

            m_nlog.Info(String.Format("Outgoing SMS: Number \t{0}, Content = {1}", strNr, strTxt));
            Raise(OnMessageToPhone, sms);
        }

        private void MessageToServerHandler(Privitix.Sms.SmsLib.InboundMessage sms)
        {
            // Mirrors MessageToPhoneHandler for inbound messages, using the originator instead of
            // the recipient.
            string strNr = sms.Originator ?? "[null]";
            string strTxt = "";

            if (sms is Privitix.Sms.SmsLib.InboundBinaryMessage)
            {
                strTxt = "[BINARY SMS]";
            }
            else
            {
                strTxt = sms.Text ?? "[null]";
            }

            m_nlog.Info(String.Format("Incoming SMS: Number \t{0}, Content = {1}", strNr, strTxt));
            Raise(OnMessageToServer, sms);
        }

        private void ServerConnectionErrorHandler(object sender, EventArgs e)
        {
            m_nlog.Info("Server connection error.");
            // The proxy's sender and EventArgs are passed through unchanged to subscribers.
            Raise(OnServerConnectionError, sender, e);

        }

        private void ServerConnectedHandler(WelmeRel.Client.SmsProxyClient conn)
        {
            m_nlog.Info("Server Connected");
            // The SmsProxyClient argument is dropped, and subscribers receive an empty string.
            Raise(OnServerConnected, "");
        }

        private void ServerDisconnectedHandler(WelmeRel.Client.SmsProxyClient conn)
        {
            m_nlog.Info("Server Disconnected");
            Raise(OnServerDisconnected, "");
        }

        private void PhoneConnectedHandler(WelmeRel.SmsProxy.Phone phone)
        {
            m_nlog.Info("Phone Connected");
            Raise(OnPhoneConnected, phone);
        }

        private void PhoneDisconnectedHandler(WelmeRel.SmsProxy.Phone phone)
        {
            m_nlog.Info("Phone Disconnected");
            Raise(OnPhoneDisconnected, phone);
        }

        /// <summary>
        /// The error is handled here by asking the proxy to reconnect the phone. It is not relayed
        /// through OnPhoneConnectionError.
        /// </summary>
        private void PhoneConnectionErrorHandler(object sender, EventArgs e)
        {
            m_nlog.Info("Phone connection error. Trying to connect..");
            m_smsProxy.ConnectPhone();
        }

        private void PhoneDeleteSMSErrorHandler(WelmeRel.SmsProxy.Phone phone, Privitix.Sms.SmsLib.InboundMessage sms)
        {
            m_nlog.Error("Phone Failed to delete SMS.");
            Raise(OnPhoneDeleteSMSError, phone, sms);
        }

        private void PhoneSendSMSTimeOutErrorHandler(WelmeRel.SmsProxy.Phone phone, Privitix.Sms.SmsLib.OutboundMessage sms)
        {
            m_nlog.Error("Phone Time out when sending SMS.");
            Raise(OnPhoneSendSMSTimeOutError, phone, sms);
        }

        public bool TestPhoneConnection(WelmeRel.SmsProxy.SerialConnection.SerialPortInfo serialPortInfo, int iBaudRate, int iSerialPortReadTimeout, string strSimPinCode)
        {
            // The running proxy is stopped before the test, and it is not restarted afterwards.
            if (m_smsProxy.IsRunning)
            {
                m_nlog.Info("TestPhoneConnection: Stopping SmsProxy..");
                Stop();
            }
            // The PIN is assigned to a static library setting, so it stays in effect for later
            // phone use. A null or empty PIN leaves the previous value in place.
            if (strSimPinCode != null && strSimPinCode.Length > 0)
            {
                Privitix.Sms.SmsLib.Settings.DEFAULT_SIMPIN = strSimPinCode;
            }
            // The test runs through a static Phone method, separate from the proxy instance.
            return WelmeRel.SmsProxy.Phone.TestPhoneConnection(serialPortInfo, iBaudRate, iSerialPortReadTimeout);
        }


        public bool TestServerConnection(string strServerAddress, int iServerPort, string strUserName, string strPassword)
        {
            // As with the phone test, a running proxy is stopped first and is left stopped.
            if (m_smsProxy.IsRunning)
            {
                m_nlog.Info("TestServerConnection: Stopping SmsProxy..");
                Stop();
            }
            return WelmeRel.Client.SmsProxyClient.TestServerConnection(strServerAddress, iServerPort, strUserName, strPassword);
        }

        public WelmeRel.SmsProxy.SerialConnection.SerialPortInfo[] GetSerialPorts()
        {
            return WelmeRel.SmsProxy.SerialConnection.GetSerialPorts();
        }

        /// <summary>
        /// All events are first cleared, which drops every subscriber, including remote ones. The
        /// empty placeholders are then added back so that each event is non-null again.
        /// </summary>
        public void RemoveEventListeners()
        {
            OnProxyStarted = null;
            OnProxyStopped = null;
            OnMessageToPhone = null;
            OnMessageToServer = null;
            OnServerConnectionError = null;
            OnServerConnected = null;
            OnServerDisconnected = null;
            OnPhoneConnected = null;
            OnPhoneDisconnected = null;
            OnPhoneConnectionError = null;
            OnPhoneDeleteSMSError = null;
            OnPhoneSendSMSTimeOutError = null;

            // Without these placeholders, HasListener would throw on a null event once this method
            // had run.
            OnProxyStarted += new DefaultDelegate(delegate(string a) { });
            OnProxyStopped += new DefaultDelegate(delegate(string a) { });
            OnMessageToPhone += new SmsProxy.SmsProxy.OutboundMessageEvent(delegate(Privitix.Sms.SmsLib.OutboundMessage a) { });
            OnMessageToServer += new SmsProxy.SmsProxy.InboundMessageEvent(delegate(Privitix.Sms.SmsLib.InboundMessage a) { });
            OnServerConnectionError += new EventHandler(delegate(object a, EventArgs b) { });
            OnServerConnected += new DefaultDelegate(delegate(string a) { });
            OnServerDisconnected += new DefaultDelegate(delegate(string a) { });
            OnPhoneConnected += new SmsProxy.Phone.ConnectedHandle(delegate(SmsProxy.Phone a) { });
            OnPhoneDisconnected += new SmsProxy.Phone.DisconnectedHandle(delegate(SmsProxy.Phone a) { });
            OnPhoneConnectionError += new EventHandler(delegate(object a, EventArgs b) { });
            OnPhoneDeleteSMSError += new SmsProxy.Phone.DeleteSMSErrorHandle(delegate(SmsProxy.Phone a, Privitix.Sms.SmsLib.InboundMessage b) { });
            OnPhoneSendSMSTimeOutError += new SmsProxy.Phone.SendSMSTimeOutHandle(delegate(SmsProxy.Phone a, Privitix.Sms.SmsLib.OutboundMessage b) { });
        }

        public bool IsRunning
        {
            get { return m_smsProxy.IsRunning; }
        }

        public bool IsPhoneConnected
        {
            get { return m_smsProxy.IsPhoneConnected; }
        }

        public bool IsServerConnected
        {
            get
            {
                return m_smsProxy.IsServerConnected;

            }
        }

        /// <summary>
        /// Only OnMessageToPhone is checked. The placeholder always counts for one entry, so a
        /// single real subscriber gives a length of 2 and returns true, while a bare placeholder
        /// gives 1 and returns false.
        /// </summary>
        public bool HasListener
        {
            get { return OnMessageToPhone.GetInvocationList().Length > 1; }
        }

        public WelmeRel.SmsProxy.SmsProxyConfiguration SmsProxyConfiguration
        {
            get { return m_smsProxy.Configuration; }
        }

        /// <summary>
        /// SuppressFinalize stops the finalizer from running after an explicit Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool bDisposing)
        {
            // Dispose(true) sets m_nlog to null, so a second Dispose call fails this check and
            // does nothing.
            if (!bIsDisposed && m_smsProxy != null && m_nlog != null)
            {

                if (bDisposing)
                {
                    m_nlog.Info("Disposing sms proxy remotable resources");
                    // free managed resources

                    m_smsProxy.Dispose();

                    // Subscribers are dropped after the proxy is disposed, so any events the proxy
                    // raises while shutting down can still reach them.
                    RemoveEventListeners();
                    m_nlog = null;
                }
                if (m_smsProxy == null && m_nlog == null)
                {
                    bIsDisposed = true;
                }
            }
        }

        ~SmsProxyRemotable()
        {
            // After Dispose the logger is null, so the finalizer only logs for an instance that
            // was never disposed.
            if (m_nlog != null)
            {
                m_nlog.Info("Collecting SmsProxyRemotable instance");
            }
            // With bDisposing false, no managed cleanup is done from the finalizer.
            Dispose(false);
        }

        /// <summary>
        /// In .NET Remoting, returning null gives the object no lease. It then stays alive for as
        /// long as the hosting domain keeps it, instead of being collected when a lease runs out.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            m_nlog.Debug("InitializeLifetimeService with value null");
            return null;
        }
    }
}
