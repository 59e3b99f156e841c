/*
 * Drives one GSM modem over a serial port: Connect and SilentConnect build a SerialConnection,
 * publish its port in the shared static SerialIO.ms_serialPort and hand its stream to the static
 * ATIO layer, while Disconnect and SilentDisconnect undo both and drop the connection. Only the
 * non-silent pair raise the Connected and Disconnected events. SendSMS, GetAllSMS and DeleteSMS
 * take a timed lock on the current SerialConnection before sending AT traffic, so a connection
 * must exist before they are called. Because SerialIO and ATIO are static, every Phone in the
 * process shares that state, and TestPhoneConnection borrows the shared port and then restores it.
 */
#region

using System;
using System.IO.Ports;
using Privitix.Sms.SmsLib;
using Privitix.Threading;
using NLog;
using Message = Privitix.Sms.SmsLib.Message;

#endregion

namespace WelmeRel.SmsProxy
{
    [Serializable]
    public class Phone : IDisposable
    {
        #region Delegates

        public delegate void ConnectedHandle(Phone conn);

        public delegate void DeleteSMSErrorHandle(Phone phone, InboundMessage sms);

        public delegate void DisconnectedHandle(Phone conn);

        public delegate void SendSMSTimeOutHandle(Phone phone, OutboundMessage sms);

        #endregion

        // Construction //
        public Phone()
        {
        }

        #region Event handlers

        /// <summary>
        /// Each backing delegate starts as a no-op lambda, so the events can be raised directly
        /// without a null check even when nobody subscribed; removing every handler still leaves
        /// the no-op in place.
        /// </summary>
        private ConnectedHandle _onConnect = conn => { };

        private SendSMSTimeOutHandle _onSendSMSTimeOut = (phone, sms) => { };

        private DeleteSMSErrorHandle _onDeleteSMSError = (phone, sms) => { };

        private DisconnectedHandle _onDisconnect = conn => { };

        public event ConnectedHandle Connected
        {
            add { _onConnect += value; }
            remove { _onConnect -= value; }
        }

        public event SendSMSTimeOutHandle SendSMSTimeOut
        {
            add { _onSendSMSTimeOut += value; }
            remove { _onSendSMSTimeOut -= value; }
        }

        public event DeleteSMSErrorHandle DeleteSMSError
        {
            add { _onDeleteSMSError += value; }
            remove { _onDeleteSMSError -= value; }
        }

        public event DisconnectedHandle Disconnected
        {
            add { _onDisconnect += value; }
            remove { _onDisconnect -= value; }
        }

        #endregion

        // PRIVATE //

        private SerialConnection m_serialConnection = null;
        /// <summary>
        /// Set once Dispose has run, so a second Dispose does nothing.
        /// </summary>
        private bool m_bDisposed = false;

        // IDispoosable interface implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disconnect runs only when disposing is true; the false path just marks the object
        /// disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!m_bDisposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing)
                {
                    Disconnect();
                }
                m_bDisposed = true;
            }
        }

        public void Connect(SerialConnection.SerialPortInfo serialPortInfo, int iSerialPortReadTimeout)
        {
            // Tearing down any earlier connection first means a repeated Connect raises
            // Disconnected for the old link before Connected for the new one, if the new port
            // opens.
            Disconnect();

            m_serialConnection = new SerialConnection(serialPortInfo, iSerialPortReadTimeout);
            m_serialConnection.Connect();
            // If the port did not open, the shared port and ATIO stay cleared by the Disconnect
            // above and Connected is not raised.
            if (m_serialConnection.IsConnected)
            {
                SerialIO.ms_serialPort = m_serialConnection.GetPort();
                ATIO.Connect(m_serialConnection.GetStream());
                _onConnect(this);
            }
        }

        /* When we reconnect periodically we don't want to ignore statuses as it might mess up receiving */
        public void SilentConnect(SerialConnection.SerialPortInfo serialPortInfo, int iSerialPortReadTimeout)
        {
            m_nlog.Debug("Silent Phone reconnect starting at time {0}", DateTime.UtcNow.ToString("s"));

            // Unlike Disconnect, this raises no Disconnected event, so subscribers see no state
            // change during a periodic reconnect.
            SilentDisconnect();

            m_serialConnection = new SerialConnection(serialPortInfo, iSerialPortReadTimeout);
            m_serialConnection.Connect();
            if (m_serialConnection.IsConnected)
            {
                SerialIO.ms_serialPort = m_serialConnection.GetPort();
                // No Connected event is raised here, matching the silent teardown above.
                ATIO.Connect(m_serialConnection.GetStream(), false);
            }

            m_nlog.Debug("Silent Phone reconnect finished at time {0}", DateTime.UtcNow.ToString("s"));
        }

        public void SilentDisconnect()
        {
            m_nlog.Debug("Silent Phone Disconnect");

            // The static port is cleared before the lock is taken, so code reading
            // SerialIO.ms_serialPort sees no port even while the lock wait is still in progress.
            SerialIO.ms_serialPort = null;
            ATIO.Disconnect();
            if (m_serialConnection != null)
            {
                // Locking on the connection object makes the close wait for any SendSMS, GetAllSMS
                // or DeleteSMS already running, because they lock on the same object.
                using (TimedLock.Lock(m_serialConnection))
                {
                    m_serialConnection.Disconnect();
                    m_serialConnection.Dispose();
                    m_serialConnection = null;
                }
            }
        }

        public void Disconnect()
        {
            // Clear the serial port from Privitix module
            SerialIO.ms_serialPort = null;
            ATIO.Disconnect();
            if (m_serialConnection != null)
            {
                using (TimedLock.Lock(m_serialConnection))
                {
                    m_serialConnection.Disconnect();
                    m_serialConnection.Dispose();
                    m_serialConnection = null;
                }
                // Raised only when a connection existed, so calling Disconnect twice fires the
                // event once.
                _onDisconnect(this);
            }
        }

        public bool IsConnected
        {
            // False before the first Connect and after any Disconnect, since both leave the field
            // null.
            get { return m_serialConnection != null && m_serialConnection.IsConnected; }
        }

        public void SendSMS(OutboundMessage sms)
        {
            using (TimedLock.Lock(m_serialConnection))
            {
                // GetStream reopens a closed port inside SerialConnection, so a send can proceed
                // after the port dropped.
                ATIO.SendMessage(m_serialConnection.GetStream(), sms);
            }
        }

        public System.Collections.Generic.List<InboundMessage> GetAllSMS()
        {
            System.Collections.Generic.List<InboundMessage> ret;
            using (TimedLock.Lock(m_serialConnection))
            {
                // Messages of every class are read, and the count is logged while the lock is
                // still held.
                ret = ATIO.ReadMessages(m_serialConnection.GetStream(), InboundMessage.MessageClasses.ALL);
                m_nlog.Info(ret.Count + " messages received");
                return ret;
            }
        }

        public bool DeleteSMS(InboundMessage sms)
        {
            bool bDeleted;
            using (TimedLock.Lock(m_serialConnection))
            {
                bDeleted = ATIO.DeleteMessage(m_serialConnection.GetStream(), sms);
                if (bDeleted)
                {
                    // The read-back check runs only in PDU protocol mode; in other modes the
                    // result reported by ATIO.DeleteMessage is kept as is.
                    if (Settings.PROTOCOL_MODE == Settings.Protocols.PDU)
                    {
                        /* Supposedly this is a work-around for a bug where a modem reports success even though it didn't delete the message */
                        m_nlog.Debug("Checking that message was deleted: trying to read message at deleted location/index");
                        Message readBackMessage = ATIO.ReadMessagePDU(m_serialConnection.GetStream(), sms.MemLocation,
                            sms.MemIndex, false);
                        // A LastError of zero means the read at the deleted slot succeeded, so the
                        // message is taken as still present; a nonzero error is the expected
                        // outcome after a real delete.
                        if (ATIO.LastError == 0)
                        {
                            bDeleted = false;
                        }
                        else
                        {
                            m_nlog.Debug("ATIO last error: {0}", ATIO.LastError);
                        }
                        // Separately, any parsed message other than UnknownMessage found at that
                        // slot also marks the delete as failed.
                        if (readBackMessage != null && !(readBackMessage is UnknownMessage))
                        {
                            m_nlog.Debug("Could still read message after delete: {0}", readBackMessage);
                            bDeleted = false;
                        }
                    }
                }
                if (bDeleted)
                {
                    m_nlog.Info("SMS deleted");
                }
                else
                {
                    m_nlog.Warn("Failed to delete SMS");
                }
                return bDeleted;
            }
        }

        public static bool TestPhoneConnection(SerialConnection.SerialPortInfo portInfo, int iBaudRate,
            int iSerialPortReadTimeout)
        {
            // A zero or negative baud rate falls back to the port's reported maximum; for example,
            // 0 with MaxBaudRate 19200 opens the port at 19200.
            if (!(iBaudRate > 0))
                iBaudRate = portInfo.MaxBaudRate;
            // The current shared port is saved so the finally block can put it back whether the
            // test succeeds, fails or throws.
            SerialPort previousPort = SerialIO.ms_serialPort;
            try
            {
                using (SmsProxySerialPort port = new SmsProxySerialPort(portInfo.Name, iBaudRate))
                {
                    port.ReadTimeout = iSerialPortReadTimeout;
                    port.Open();
                    // This overwrites the shared static port, so any live Phone connection loses
                    // it during the test; it is given back when the test ends.
                    SerialIO.ms_serialPort = port;
                    ATIO.Connect(port.BaseStream);
                    bool bSuccess = ATIO.Ping(port.BaseStream);
                    // The dump runs whatever the ping returned, and only the ping decides the
                    // result, unless the dump throws, which lands in the catch and returns false.
                    ModemInfo.DumpModemInformation(port.BaseStream);
                    return bSuccess;
                }
            }
            catch (Exception e)
            {
                // Any exception, such as Open failing on a busy or missing port, is logged, and
                // the method falls through to return false.
                m_nlog.WarnException("Phone connection test failed:", e);
            }
            finally
            {
                SerialIO.ms_serialPort = previousPort;
            }
            return false;
        }

        public string ExectuteATCommand(string strATCommand)
        {
            // Sends the command text over the current connection's stream and returns the string
            // produced by ATIO.SendATCommand.
            return ATIO.SendATCommand(m_serialConnection.GetStream(), strATCommand);
        }

        // Attributes //
        private static NLog.Logger m_nlog = NLog.LogManager.GetCurrentClassLogger();
    }
}
