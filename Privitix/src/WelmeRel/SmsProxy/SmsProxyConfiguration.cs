/*
 * Holds the settings the SMS proxy uses for its server and modem, with defaults set by the public
 * constructor and persistence to an XML file through XmlSerializer. SaveConfiguration writes the
 * public properties to the path given at construction. LoadConfiguration reads that file into a
 * temporary instance and copies each value into this one, so this object and its path stay the
 * same. Two overloads take the values as arguments and a third copies them from another instance.
 * Setting a non-empty SimPinCode also writes a process-wide default in the SMS library, and Equals
 * and GetHashCode look at settings only, never at the file path.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using NLog;

namespace WelmeRel.SmsProxy
{
	/// <summary>
	/// Contains configuration information used by SmsProxy when sending and receiving messages/commands.
	/// </summary>
	[Serializable]
	public class SmsProxyConfiguration
	{             
		/// <summary>
		/// Set only by the public constructor; it is private, so XmlSerializer neither writes nor
		/// reads it, and instances the serializer builds through the private constructor have it
		/// null.
		/// </summary>
		private string m_strConfigurationFilePath;
				
		#region Member variables

		private string m_strServerAddress;
        private int m_iServerPort;
		private string m_strUserName;
		private string m_strPassword;
		private string m_strSimPinCode;
		private int m_iBaudRate; 
        /// <summary>
        /// Replaced by a new object on every load rather than updated in place, so an object
        /// obtained earlier from SerialPortInfo stops reflecting this configuration after a load.
        /// </summary>
        private SerialConnection.SerialPortInfo m_serialPortInfo;
        private int m_iSerialPortReadTimeout;
        private int m_iPollingFrequency;

		#endregion


		#region Properties
    
		public string ServerAddress
		{
			get { return m_strServerAddress; }
			set { m_strServerAddress = value; }
		}
    
        public int ServerPort
        {
            get { return m_iServerPort; }
            set { m_iServerPort = value; }
        }

		public string UserName
		{
			get { return m_strUserName; }
			set { m_strUserName = value; }
		}

		public string Password
		{
			get { return m_strPassword; }
			set { m_strPassword = value; }
		}

		public string SimPinCode
		{
			get { return m_strSimPinCode; }
			set 
			{ 
				// Null or empty values are stored here but leave the library default as it was, so
				// clearing the PIN does not undo an earlier non-empty one; this setter also runs
				// during XML deserialization, so reading a file that holds a PIN updates the
				// library default too.
				if(value != null && value.Length > 0)
				{
                    m_nlog.Trace("Setting the SimPinCode");
					Privitix.Sms.SmsLib.Settings.DEFAULT_SIMPIN = value;
				}
				
				m_strSimPinCode = value; 
			}
		}

        /// <remarks>
        /// If you leave the BaudRate at -1 SmsProxy (ModemConnection) will use the BaudRates
        /// supported by the specific modem.
        /// </remarks>
		public int BaudRate
		{
            get { return m_iBaudRate; }
			set { m_iBaudRate = value; }
		}

        /// <remarks>
        /// If you leave the SerialPortInfo at default values SmPproxy( ModemConnection) will try to find a valid serialport that you use.
        /// </remarks>
        public SerialConnection.SerialPortInfo SerialPortInfo
        {
            get { return m_serialPortInfo; }
            set { m_serialPortInfo = value; }
        }

        /// <summary>
        /// The SerialPortReadTimeout property contains the read time out period in milliseconds of the SerialPort.
        /// </summary>
        public int SerialPortReadTimeout
        {
            get { return m_iSerialPortReadTimeout; }
            set { m_iSerialPortReadTimeout = value; }
        }

        /// <summary>
        /// The Polling Frequency sets the frequency in milliseconds at which the SmsProxy checks for new commands. 
        /// </summary>
        /// <remarks>
        /// A lower value will result in faster response time but also higher system load.
        /// 
        /// Note that the outgoing messages/commands are sent immediately regardless of this value.
        /// </remarks>
        public int PollingFrequency
        {
            get { return m_iPollingFrequency; }
            set { m_iPollingFrequency = value; }
        }

		#endregion

		#region Constructors and Destructors
        /// <summary>
        /// Default empty constructor for XML serialization
        /// </summary>
        private SmsProxyConfiguration()
        {
        } 

		/// <summary>
		/// Creates a new SmsProxyConfiguration object and sets default values.
		/// </summary>
		public SmsProxyConfiguration(string strConfigurationFilePath)
		{
			// Defaults: localhost on port 30175, empty credentials and PIN, a 60000 ms read
			// timeout and a 10000 ms polling interval; the fields are set directly rather than
			// through SimPinCode, so the empty PIN does not touch the library default.
			m_strConfigurationFilePath  = strConfigurationFilePath;

			m_strServerAddress			= "localhost";
			m_iServerPort				= 30175;
			m_strUserName				= "";
			m_strPassword				= "";
			m_strSimPinCode				= "";
			//-1 will let SmsProxy(modemConnection) try all baudrates.
			m_iBaudRate					= -1;
            m_iSerialPortReadTimeout    = 60000;
            m_iPollingFrequency         = 10000;

            // Name and description start as empty strings, not null, so Equals can call
            // Name.Equals and Description.Equals on a freshly built configuration without a null
            // reference.
            m_serialPortInfo            = new SerialConnection.SerialPortInfo();
            m_serialPortInfo.Name = "";
            m_serialPortInfo.Description = "";
            m_serialPortInfo.MaxBaudRate = -1;
            

            // Password and PIN are written as **** in this log and in the load logs below; every
            // other setting is logged as it is.
            m_nlog.Info("SmsProxyConfiguration: Sms proxy configuration created with default values:\n"
				+ "ServerAddress: {0}, ServerPort:{1}, UserName:{2}, Password:{3}, SimPinCode:{4}, "
                + "Baudrate:{5}, Serial port name:{6}, Serial port description:{7}, Serial port maximum baudrate:{8}, "
                + "SerialPortReadTimeout:{9}, "
                + "Polling frequency: {10}"
                , ServerAddress, ServerPort, UserName, "****", "****"
                , BaudRate, SerialPortInfo.Name, SerialPortInfo.Description, SerialPortInfo.MaxBaudRate
                , SerialPortReadTimeout, PollingFrequency);
		}
		#endregion

        #region public methods
        public void SaveConfiguration()
        {
            try
            {
                XmlSerializer xSer = new XmlSerializer(typeof(SmsProxyConfiguration));
                // The old file is deleted first because FileMode.CreateNew throws if the file
                // already exists; together they replace the whole file instead of overwriting only
                // its start.
                if (System.IO.File.Exists(m_strConfigurationFilePath))
                    System.IO.File.Delete(m_strConfigurationFilePath);

                using (System.IO.FileStream fs = new System.IO.FileStream(m_strConfigurationFilePath, System.IO.FileMode.CreateNew))
                {
                    xSer.Serialize(fs, this);
                }
            }
            catch(Exception ex)
            {
                // Errors such as a null or invalid path or a serializer failure are only logged;
                // the method returns normally, so callers cannot tell that nothing was written.
                m_nlog.ErrorException("SmsProxyConfiguration: SaveConfiguration()", ex);
            }
        }

        /// <summary>
        /// Returns true only when the file exists and both deserialization and copying finish; a
        /// missing file, or any exception (which is logged), gives false.
        /// </summary>
        public bool LoadConfiguration()
        {
            bool bLoaded = false;
            if (System.IO.File.Exists(m_strConfigurationFilePath))
            {
                try
                {
                    XmlSerializer xSer = new XmlSerializer(typeof(SmsProxyConfiguration));
                    using (FileStream fs = System.IO.File.OpenRead(m_strConfigurationFilePath))
                    {
                        // XmlSerializer builds the temporary instance through the private
                        // parameterless constructor and the public setters, so its file path stays
                        // null while this instance keeps its own.
                        SmsProxyConfiguration smsProxyConfiguration = (SmsProxyConfiguration)xSer.Deserialize(fs);
                        
                        ServerAddress   = smsProxyConfiguration.ServerAddress;
                        ServerPort      = smsProxyConfiguration.ServerPort;
                        UserName        = smsProxyConfiguration.UserName;
                        Password        = smsProxyConfiguration.Password;
                        SimPinCode      = smsProxyConfiguration.SimPinCode;
                        BaudRate        = smsProxyConfiguration.BaudRate;
                        // A fresh SerialPortInfo is filled field by field so this configuration
                        // does not share the deserialized copy's object; if the file has no
                        // SerialPortInfo element the copy throws, the catch returns false, and
                        // properties already assigned above keep their new values.
                        SerialPortInfo  = new SerialConnection.SerialPortInfo();
                        SerialPortInfo.Name = smsProxyConfiguration.SerialPortInfo.Name;
                        SerialPortInfo.Description = smsProxyConfiguration.SerialPortInfo.Description;
                        SerialPortInfo.MaxBaudRate = smsProxyConfiguration.SerialPortInfo.MaxBaudRate;
                        SerialPortReadTimeout = smsProxyConfiguration.SerialPortReadTimeout;
                        PollingFrequency = smsProxyConfiguration.PollingFrequency;

                        bLoaded = true;

                        m_nlog.Info("Sms proxy configuration loaded from file " + m_strConfigurationFilePath + " with values:\n"
	                    + "ServerAddress: {0}, ServerPort:{1}, UserName:{2}, Password:{3}, SimPinCode:{4}, "
                        + "Baudrate:{5}, Serial port name:{6}, Serial port description:{7}, Serial port maximum baudrate:{8}, "
                        + "SerialPortReadTimeout:{9}, "
                        + "Polling frequency: {10}"
                        , ServerAddress, ServerPort, UserName, "****", "****"
                        , BaudRate, SerialPortInfo.Name, SerialPortInfo.Description, SerialPortInfo.MaxBaudRate
                        , SerialPortReadTimeout, PollingFrequency);
                    }
                }
                catch(Exception ex)
                {
                    m_nlog.ErrorException("SmsProxyConfiguration: LoadConfiguration()", ex);
                }
            }
            else
            {
                m_nlog.Info("SmsProxyConfiguration: LoadConfiguration(): Config file did not exist when trying to load.");
            }
            return bLoaded;
        }

        public void LoadConfiguration(string strServerAddress, int iServerPort, string strUsername, string strPassword, string strSimPinCode, int iBaudRate, string strSerialPortName, string strSerialPortDescription, int iSerialPortMaxBaudRate, int iSerialPortReadTimeout)
        {
            // Fills in 10000 ms for polling, the same value the public constructor sets.
            LoadConfiguration(strServerAddress, iServerPort, strUsername, strPassword, strSimPinCode, iBaudRate, strSerialPortName, strSerialPortDescription, iSerialPortMaxBaudRate, iSerialPortReadTimeout, 10000);
        }

        public void LoadConfiguration(string strServerAddress, int iServerPort, string strUsername, string strPassword, string strSimPinCode, int iBaudRate, string strSerialPortName, string strSerialPortDescription, int iSerialPortMaxBaudRate, int iSerialPortReadTimeout, int iPollingFrequency)
        {
            ServerAddress	= strServerAddress					;
			ServerPort		= iServerPort						;
			UserName		= strUsername						;
			Password		= strPassword						;
			// Goes through the property setter, so a non-empty PIN argument also updates the
			// library default.
			SimPinCode		= strSimPinCode						;
			BaudRate		= iBaudRate							;
            SerialPortInfo  = new SerialConnection.SerialPortInfo();
            SerialPortInfo.Name = strSerialPortName;
            SerialPortInfo.Description = strSerialPortDescription;
            SerialPortInfo.MaxBaudRate = iSerialPortMaxBaudRate;
            SerialPortReadTimeout = iSerialPortReadTimeout;
            PollingFrequency = iPollingFrequency;


            m_nlog.Info("SmsProxyConfiguration: Sms proxy configuration loaded from file " + m_strConfigurationFilePath + " with values:\n"
				+ "ServerAddress: {0}, ServerPort:{1}, UserName:{2}, Password:{3}, SimPinCode:{4}, "
                + "Baudrate:{5}, Serial port name:{6}, Serial port description:{7}, Serial port maximum baudrate:{8}, "
                + "SerialPortReadTimeout:{9}, "
                + "Polling frequency: {10}"
                , ServerAddress, ServerPort, UserName, "****", "****"
                , BaudRate, SerialPortInfo.Name, SerialPortInfo.Description, SerialPortInfo.MaxBaudRate
                , SerialPortReadTimeout, PollingFrequency);
        }

        /// <summary>
        /// Copies every setting except the file path from another instance; a null argument throws
        /// NullReferenceException on the first line, before anything has changed.
        /// </summary>
        public void LoadConfiguration(SmsProxyConfiguration smsProxyConfiguration)
        {
            ServerAddress = smsProxyConfiguration.ServerAddress;
            ServerPort = smsProxyConfiguration.ServerPort;
            UserName = smsProxyConfiguration.UserName;
            Password = smsProxyConfiguration.Password;
            SimPinCode = smsProxyConfiguration.SimPinCode;
            BaudRate = smsProxyConfiguration.BaudRate;
            SerialPortInfo = new SerialConnection.SerialPortInfo();
            SerialPortInfo.Name = smsProxyConfiguration.SerialPortInfo.Name;
            SerialPortInfo.Description = smsProxyConfiguration.SerialPortInfo.Description;
            SerialPortInfo.MaxBaudRate = smsProxyConfiguration.SerialPortInfo.MaxBaudRate;
            SerialPortReadTimeout = smsProxyConfiguration.SerialPortReadTimeout;
            PollingFrequency = smsProxyConfiguration.PollingFrequency;


            m_nlog.Info("SmsProxyConfiguration: Sms proxy configuration loaded from file " + m_strConfigurationFilePath + " with values:\n"
                + "ServerAddress: {0}, ServerPort:{1}, UserName:{2}, Password:{3}, SimPinCode:{4}, "
                + "Baudrate:{5}, Serial port name:{6}, Serial port description:{7}, Serial port maximum baudrate:{8}, "
                + "SerialPortReadTimeout:{9}, "
                + "Polling frequency: {10}"
                , ServerAddress, ServerPort, UserName, "****", "****"
                , BaudRate, SerialPortInfo.Name, SerialPortInfo.Description, SerialPortInfo.MaxBaudRate
                , SerialPortReadTimeout, PollingFrequency);
        }
        #endregion
        #region Object override methods
        /// <summary>
        /// Compares every setting except the file path by calling Equals on the other instance's
        /// values; null or another type returns false, but a null string or null SerialPortInfo on
        /// obj throws NullReferenceException.
        /// </summary>
        public override bool Equals(object obj)
        {
            SmsProxyConfiguration objToCompareWith = obj as SmsProxyConfiguration;
            if(objToCompareWith != null 
                && objToCompareWith.ServerAddress.Equals(ServerAddress) 
                && objToCompareWith.ServerPort.Equals(ServerPort)
                && objToCompareWith.UserName.Equals(UserName)
                && objToCompareWith.Password.Equals(Password)
                && objToCompareWith.SimPinCode.Equals(SimPinCode)
                && objToCompareWith.BaudRate.Equals(BaudRate)
                && objToCompareWith.SerialPortInfo.Name.Equals(SerialPortInfo.Name)
                && objToCompareWith.SerialPortInfo.Description.Equals(SerialPortInfo.Description)
                && objToCompareWith.SerialPortInfo.MaxBaudRate.Equals(SerialPortInfo.MaxBaudRate)
                && objToCompareWith.SerialPortReadTimeout.Equals(SerialPortReadTimeout)
                && objToCompareWith.PollingFrequency.Equals(PollingFrequency)
                    )
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// With the constructor defaults, 30175 ^ -1 ^ 60000 ^ 10000 gives -47280; string settings
        /// are left out, so configurations that differ only in address, names, PIN or port details
        /// share a hash code.
        /// </summary>
        public override int GetHashCode()
        {
            // Built from compared settings only, so equal configurations give equal hash codes.
            return ServerPort ^ BaudRate ^ SerialPortReadTimeout ^ PollingFrequency;
        }


        [NonSerialized]
        private static readonly Logger m_nlog = LogManager.GetCurrentClassLogger();


        #endregion
    }
}
