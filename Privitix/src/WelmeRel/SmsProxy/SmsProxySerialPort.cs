using System;
using System.IO.Ports;

namespace WelmeRel.SmsProxy
{
    /// <summary>
    /// A class extending SerialPort to avoid errors from SerialPort's finalizer.
    /// </summary>
    /// <remarks>
    /// The classes "errors" of time. SerialPort sometimes keep throwing exceptions if their base stream is already closed
    /// so we must suppress that. Another thing that can occur is "ObjectDisposedException", again when the base stream has been
    /// disposed already.
    /// </remarks>
    public class SmsProxySerialPort : SerialPort
    {
        public SmsProxySerialPort(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        public SmsProxySerialPort(string strSerialPortName, int iSearialPortMaxBaudRate)
            : base(strSerialPortName,iSearialPortMaxBaudRate)
        {
        }
        /// <summary>
        /// Hides SerialPort.Open, so the behaviour below applies only when called through this
        /// type. Every open failure is swallowed, so callers must check IsOpen afterwards.
        /// </summary>
        public new void Open()
        {
            try
            {
                base.Open();
                // Stops the port stream's finalizer from running, so it cannot throw later on a
                // stream that is already closed.
                GC.SuppressFinalize(this.BaseStream);
            }
            catch
            { }
        }

        /// <summary>
        /// Hides Component.Dispose so a call through this type goes to the guarded override.
        /// </summary>
        public new void Dispose()
        {
            Dispose(true);
        }
        /// <summary>
        /// Each step has its own catch so a failure in one step does not skip the steps after it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && this.Container != null)
                    Container.Dispose();
            }
            catch (Exception ex) {}

            try
            {
                // Undoes the SuppressFinalize call from Open before base disposal. If the port
                // never opened, BaseStream throws and the catch ignores it.
                GC.ReRegisterForFinalize(this.BaseStream);
            }
            catch
            { }
            
            try
            {
                base.Dispose(disposing);
            }
            catch (Exception ex) {}
        }
    }
}
