#region Uses

using System;
using System.IO;
using System.Management;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using System.Security.Permissions;

using System.IO.Ports;

#endregion

namespace WelmeRel.SmsProxy
{
	/// <summary>
	/// This class takes care of the Serial Port
	/// </summary>
	[Serializable]
	public class SerialConnection : IDisposable
	{
		#region Member variables

		private SmsProxySerialPort m_smsProxySerialPort = null;
		private SerialPortInfo m_serialPortInfo = null;
		/// <summary>
		/// Read timeout in milliseconds; the constructor always replaces this default.
		/// </summary>
		private int m_SerialPortReadTimeout = 60000;

		#endregion

		#region Construction

		/// <summary>
		/// Serial connection constructor
		/// </summary>
		/// <param name="portInfo">Serial port to be used</param>
		public SerialConnection(SerialPortInfo portInfo, int iSerialPortReadTimeout) {
			m_serialPortInfo = portInfo;

			// The port is created here but opened only by Connect or GetStream.
			m_smsProxySerialPort = new SmsProxySerialPort(portInfo.Name, portInfo.MaxBaudRate);
			m_SerialPortReadTimeout = iSerialPortReadTimeout;
			m_smsProxySerialPort.ReadTimeout = iSerialPortReadTimeout;
		}

        #endregion

        #region IDispose

        private bool m_bDisposed = false;

                
        // IDispose implementation
        public void Dispose() {

            // Do not change this code. 
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose function
        /// </summary>
        /// <param name="disposing">
        /// True for freeing up managed and unmanaged resources.
        /// </param>
        private void Dispose(bool disposing) {
            // Check to see if Dispose has already been called. 
            if (!m_bDisposed) {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources. 
                if(disposing) {
                    // Clean out resources
                    Disconnect();
                }

                m_bDisposed = true;	
            }
        }

        #endregion

		#region Connect/disconnect implementation

		public void Connect() {
			m_EnsureConnected();
		}

		public void Disconnect() {
			if(null != m_smsProxySerialPort) {
				try{
					// Once disposed the port cannot be reused; m_EnsureConnected builds a fresh
					// one on the next use.
					m_smsProxySerialPort.Dispose();
					m_smsProxySerialPort = null;
				}
				catch (InvalidOperationException){}
					// The field is cleared whether or not Dispose threw, so IsConnected reports
					// false afterwards.
					m_smsProxySerialPort = null;
			}
		}

		#region Help functions

		/// <summary>
		/// Make sure that the serial port is connected
		/// </summary>
		private void m_EnsureConnected() {
            // A port that was closed, for example after the device dropped, is replaced instead of
            // reopened, because a disposed SerialPort cannot be opened again.
            if (null == m_smsProxySerialPort || !m_smsProxySerialPort.IsOpen) {
                if (null != m_smsProxySerialPort) {
                    m_smsProxySerialPort.Dispose();
                    m_smsProxySerialPort = null;
                }
                m_smsProxySerialPort = new SmsProxySerialPort(m_serialPortInfo.Name, m_serialPortInfo.MaxBaudRate);

                m_smsProxySerialPort.ReadTimeout = m_SerialPortReadTimeout;
                // Open throws if the port is missing or in use, and that exception reaches the
                // caller of Connect or GetStream.
                m_smsProxySerialPort.Open();
            }
		}

		public Stream GetStream() {
            m_EnsureConnected();
			return m_smsProxySerialPort.BaseStream;
		}

		/// <summary>
		/// Unlike GetStream this does not reconnect, and returns null after Disconnect.
		/// </summary>
		public SmsProxySerialPort GetPort()
		{
			return m_smsProxySerialPort;
		}

		#endregion
		#endregion

		#region Properties

		/// <summary>
		/// Get whether the port has been connected or not
		/// </summary>
		public bool IsConnected {
			get {
				return (null != m_smsProxySerialPort) && m_smsProxySerialPort.IsOpen;
			}
		}

		/// <summary>
		/// Get the settings of the Serial Port
		/// </summary>
		public SerialPortInfo PortSettings {
			get {
				return m_serialPortInfo;
			}
		}

		/// <summary>
		/// Get the read timeout of the Serial Port
		/// </summary>
		public int SerialPortReadTimeout {
			get {
				return m_SerialPortReadTimeout;
			}
		}

		#endregion

		#region Help functions

		/// <summary>
		/// Lists serial ports found through WMI first, then adds any extra port names reported by
		/// SerialPort.GetPortNames.
		/// </summary>
		public static SerialPortInfo[] GetSerialPorts() {
			List<SerialPortInfo> serialPortList = new List<SerialPortInfo>();

			using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort")) {
				foreach (ManagementObject port in searcher.Get()) {
					string strPortName = port["DeviceID"] != null ? port["DeviceID"].ToString() : null;
                    string strDescription = port["Description"] != null ? port["Description"].ToString() : null;

                    string strMaxBaudRate = port["MaxBaudRate"] != null ? port["MaxBaudRate"].ToString() : null;
                    int iMaxBaudRate = -1;
                    // TryParse sets zero on failure, so a missing or non-numeric MaxBaudRate falls
                    // through to the default below.
                    Int32.TryParse(strMaxBaudRate, out iMaxBaudRate);
                    // Ports without a usable positive rate get 19200 baud.
                    if (!(iMaxBaudRate > 0))
                        iMaxBaudRate = 19200;

                    SerialPortInfo portInfo = new SerialPortInfo();
                    portInfo.Name = strPortName;
                    portInfo.Description = strDescription + " (" + strPortName + ")";
                    portInfo.MaxBaudRate = iMaxBaudRate;

                    serialPortList.Add(portInfo);
				}
			}

            /* Vista SP1 bug needs the following alternative/double port search */
            Regex regex = new Regex(@"^COM[1-9]+[0-9]*");
            foreach (string strTmpPortName in SerialPort.GetPortNames())
            {
                Match match = regex.Match(strTmpPortName.Trim());
                if (!match.Success)
                {
                    continue;
                }
                string strPortName = match.Value;

                bool bAlreadyInList = false;

                // Names already found through WMI are skipped, so each port appears only once and
                // keeps its WMI description and baud rate.
                for (int idx = 0; idx < serialPortList.Count; ++idx)
                {
                    if (serialPortList[idx].Name == strPortName)
                    {
                        bAlreadyInList = true;
                        break;
                    }
                }

                if (!bAlreadyInList)
                {
                    SerialPortInfo portInfo = new SerialPortInfo();
                    portInfo.Name = strPortName;
                    portInfo.Description = "(" + strPortName + ")"; // no way to get real description
                    portInfo.MaxBaudRate = 19200;

                    serialPortList.Add(portInfo);
                }
            }
            /********* end of port search **********/
            
			return serialPortList.ToArray();
		}
		#endregion

        #region Serial port info class

        /// <summary>
        /// Plain data holder for a port name, display text and baud rate; any value may be
        /// assigned, including null.
        /// </summary>
        [Serializable]
		public class SerialPortInfo
		{
			private string  m_Name;
			private string  m_Description;
			private int m_MaxBaudRate;					

			public string Name { get { return m_Name; } set { m_Name = value; } }
			public string Description { get { return m_Description; } set { m_Description = value; } }
			public int MaxBaudRate { get { return m_MaxBaudRate; } set { m_MaxBaudRate = value; } }
		}

        #endregion
    }
}
