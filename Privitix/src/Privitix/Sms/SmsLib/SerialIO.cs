using System;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace Privitix.Sms.SmsLib
{
    /// <summary>
    /// Raw writes to the modem stream and the handling of input that is waiting on it.
    /// </summary>
    public static class SerialIO
    {
        /// <summary>
        /// The open port behind the modem stream. Pending input is tested and discarded on the
        /// port itself; ATIO also reads its BytesToWrite while sending.
        /// </summary>
        public static SerialPort ms_serialPort = null;

        // Text mode selects the "8859-1" character set (AT+CSCS), and GetResponse turns each byte
        // read into one character, so characters are written as ISO-8859-1 bytes.
        private static readonly Encoding ms_encoding = Encoding.GetEncoding(28591);

        public static void Write(Stream stream, string strData)
        {
            byte[] arrBytes = ms_encoding.GetBytes(strData);
            stream.Write(arrBytes, 0, arrBytes.Length);

            if( !Settings.SERIAL_NOFLUSH )
                stream.Flush();
        }

        public static void Write(Stream stream, char ch)
        {
            Write(stream, ch.ToString());
        }

        /// <summary>
        /// Discards the input that is waiting on the stream.
        /// </summary>
        public static void Clear(Stream stream)
        {
            SerialPort port = ms_GetPort(stream);
            if( port != null )
            {
                port.DiscardInBuffer();
                return;
            }

            while( HasData(stream) )
                stream.ReadByte();
        }

        /// <summary>
        /// True when input is waiting. For a stream that is not the port's, only a seekable
        /// stream can tell, by a position short of its length.
        /// </summary>
        public static bool HasData(Stream stream)
        {
            SerialPort port = ms_GetPort(stream);
            if( port != null )
                return port.BytesToRead > 0;

            return stream.CanSeek && stream.Position < stream.Length;
        }

        private static SerialPort ms_GetPort(Stream stream)
        {
            SerialPort port = ms_serialPort;
            if( port != null && port.IsOpen && port.BaseStream == stream )
                return port;
            return null;
        }
    }
}
