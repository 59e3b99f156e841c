using System;

namespace Privitix.Buffer
{
	/// <summary>
	/// A fixed-size ring of bytes: Write appends at the tail, PeekByte reads the head byte and
	/// Seek consumes bytes from the head. Bytes that do not fit are not written.
	/// </summary>
	public class Circular
	{
		private byte[] m_arrBuffer;
		private int m_iHead = 0;
		private int m_iUsed = 0;

		public Circular(int iSizeInBytes)
		{
			m_arrBuffer = new byte[iSizeInBytes];
		}

		/// <summary>
		/// Returns the number of bytes written, which is less than iLength when the buffer fills.
		/// </summary>
		public int Write(byte[] arrData, int iStart, int iLength)
		{
			int iCount = Math.Min(iLength, m_arrBuffer.Length - m_iUsed);
			for (int i = 0; i < iCount; i++)
				m_arrBuffer[(m_iHead + m_iUsed + i) % m_arrBuffer.Length] = arrData[iStart + i];
			m_iUsed += iCount;
			return iCount;
		}

		public int UsedLength
		{
			get { return m_iUsed; }
		}

		/// <summary>
		/// The byte at the head, or -1 when the buffer is empty.
		/// </summary>
		public int PeekByte()
		{
			return m_iUsed == 0 ? -1 : m_arrBuffer[m_iHead];
		}

		/// <summary>
		/// Consumes up to iCount bytes from the head.
		/// </summary>
		public void Seek(int iCount)
		{
			iCount = Math.Min(iCount, m_iUsed);
			m_iHead = (m_iHead + iCount) % m_arrBuffer.Length;
			m_iUsed -= iCount;
		}
	}
}
