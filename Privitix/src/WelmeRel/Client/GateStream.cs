using System;
using System.Net.Sockets;

using Privitix.Nmea;

namespace WelmeRel.Client
{
	/// <summary>
	/// Contains internal data for descriptor used for connections towards WelmeRel servers.
	/// </summary>
	internal class GateStream
	{
		/// <summary>
		/// Used to receive data over, the underlaying transmission layer.
		/// Protocol is TCP over IP.
		/// </summary>
		NetworkStream m_stream = null;
		
		/// <summary>
		/// Socket for sending / receiving data.
		/// </summary>
		TcpClient m_tcpClient = null;
		
		/// <summary>
		/// FRSES sentence received from server.
		/// </summary>
		FRSES m_frses = null;
		
		/// <summary>
		/// True denotes that this connection has already been used to send data.
		/// </summary>
		bool m_bReused = false;
		
		/// <summary>
		/// Makes sure only one network read is pending at a time; a reused stream keeps its pending
		/// read, and later BeginRead calls only swap the callback and target buffer.
		/// </summary>
		bool m_bBeginReadCalled = false;
		AsyncCallback m_readCallback = null;
		byte[] m_arrClientBuffer = null;
		int m_iClientOffset = 0;
		byte[] m_arrReadBuffer = new byte[1024];
		
		/// <summary>
		/// Used to create a virtual connection from a NetworkStream.
		/// </summary>
		/// <param name="tcpClient">The TCP Client that generated the stream</param>
		/// <param name="stream">The NetworkStream belonging to the TcpClient</param>
		public GateStream(NetworkStream stream, TcpClient tcpClient)
		{
			m_stream = stream;
			m_tcpClient = tcpClient;
		}

		/// <summary>
		/// Set and retrive prefered data transfer specification.
		/// </summary>
		public FRSES FRSES
		{
			get
			{
				return m_frses;
			}
			set
			{
				// Only the first value is kept; later assignments are ignored.
				if (m_frses == null)
				{
					m_frses  = value;
				}
			}
		}
		
		/// <summary>
		/// Should be called when client has disconnected from the server, before the connection is stored for reuse.
		/// Used to make sure that the data receiver does not set of the m_ReadCallback, in WelmeRelClient class, event.
		/// </summary>
		public void Detach()
		{
			// Once the callback is cleared, data that arrives while the stream is stored is read
			// but handed to no client, and the pending read ends.
			m_readCallback = null;
			m_bReused = true;
		}
		
		/// <summary>
		/// Returns true if the stored descriptor has been reused.
		/// </summary>
		public bool Reused
		{
			get
			{
				return m_bReused;
			}
		}

		/// <summary>
		/// Writes data to server.
		/// </summary>
		/// <param name="arrBuffer">Data to send.</param>
		/// <param name="iOffset">Start offset in array.</param>
		/// <param name="iSize">Number of bytes to send.</param>
		public void Write(byte[] arrBuffer, int iOffset, int iSize)
		{
			m_stream.Write(arrBuffer, iOffset, iSize);
		}

		/// <summary>
		/// Closes the NetworkStream and the associated TcpClient. (the connection is shut down).
		/// </summary>
		public void Close()
		{
			m_stream.Close();
			m_tcpClient.Close();
		}
		
		/// <summary>
		/// Clear write buffers.
		/// </summary>
		public void Flush()
		{
			m_stream.Flush();
		}
		
		/// <summary>
		/// Returns true if the underlaying connection still is up (i.e. not closed).
		/// This is not checking if the client still has the connection open. The connection may be pending.
		/// </summary>
		public bool Connected
		{
			get
			{
				bool bConnected = true;
				try {
					// A closed client gives false, and so does any exception.
					bConnected = m_tcpClient.Connected;
				} catch (Exception) {
					bConnected = false;
				}
				return bConnected;
			}
		}
		
		/// <summary>
		/// Reads data from connection.
		/// </summary>
		/// <param name="arrBuffer">Array to receive data in.</param>
		/// <param name="iOffset">Start position in array</param>
		/// <param name="iSize">Max number of bytes to read</param>
		/// <param name="callback">The method to be called when data is available</param>
		/// <param name="oState">Passed to callback</param>
		public void BeginRead(byte[] arrBuffer, int iOffset, int iSize, AsyncCallback callback, object oState)
		{
			m_readCallback = callback;
			m_arrClientBuffer = arrBuffer;
			m_iClientOffset = iOffset;
			
			if (!m_bBeginReadCalled) 
			{	
				// The read goes into an internal buffer; EndRead copies the data into the caller's
				// buffer at its offset. A read already pending keeps the size it was started with.
				m_bBeginReadCalled = true;
				m_stream.BeginRead(m_arrReadBuffer, 0, Math.Min(iSize, m_arrReadBuffer.Length), new AsyncCallback(m_Read), oState);
			}
		}
		
		/// <summary>
		/// Retrives the data read from the connection.
		/// </summary>
		/// <param name="result">The IAsyncResult object returned from the BeginRead method</param>
		/// <returns>The number of bytes read</returns>
		public int EndRead(IAsyncResult result)
		{
			int iLength = m_stream.EndRead(result);
			
			// Copies into the buffer of the last BeginRead, which for a pooled stream belongs to
			// the client that currently owns it.
			Array.Copy(m_arrReadBuffer, 0, m_arrClientBuffer, m_iClientOffset, iLength);
			return iLength;
		}
		
		private void m_Read(IAsyncResult result)
		{
			// Cleared before the callback, because the callback calls BeginRead again and that
			// call must start a new network read.
			m_bBeginReadCalled = false;
			
			if (m_readCallback != null)
			{
				m_readCallback(result);
			}
		}
	}
}
