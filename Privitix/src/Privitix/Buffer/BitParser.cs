/*
 * Extracts single bits, bytes, 32-bit words and short bit fields from bytes held in a Circular
 * buffer and appended through WriteData. All read methods share m_iBitIndex, the offset of the
 * next unread bit within the byte at the buffer's read position. m_bParseLsbFirst picks the bit
 * order within a byte, and m_bBigEndian picks the byte order for ReadInt32.
 */
using System;

namespace Privitix.Buffer
{
	public class BitParser
	{
		private int m_iBitIndex = 0;
		private Circular m_cirBuf = null;
		private bool m_bBigEndian = false;
		private bool m_bParseLsbFirst = false;

		public BitParser(int iSizeInBytes, bool bParseLsbFirst, bool bBigEndian)
		{
			m_cirBuf = new Circular(iSizeInBytes);
			m_bBigEndian = bBigEndian;
			m_bParseLsbFirst = bParseLsbFirst;
		}

		public int WriteData(byte[] arrData, int iStart, int iLength)
		{
			return m_cirBuf.Write(arrData, iStart, iLength);
		}


		public int BitsInBuffer
		{
			get
			{
				// Bits already taken from the current byte are subtracted; for example, 2 buffered
				// bytes with 3 bits read give 16 - 3 = 13.
				int iBits = m_cirBuf.UsedLength * 8;
				if (iBits > 0)
					iBits -= m_iBitIndex;
				return iBits;
			}
		}

		public int ReadInt1()
		{
			int iVal = 0;

			int iByte = m_cirBuf.PeekByte();
			if (iByte == -1)
				iVal = -1;
			else
			{
				if (m_bParseLsbFirst)
					iVal = ((iByte >> m_iBitIndex) & 1);
				else
					iVal = ((iByte >> (7 - m_iBitIndex) & 1));

				m_iBitIndex++;

				// Once the eighth bit is read, that byte is consumed and the next read starts
				// again at bit 0.
				if (m_iBitIndex >= 8)
				{
					m_iBitIndex = 0;
					m_cirBuf.Seek(1);
				}
			}
			return iVal;
		}

		public int ReadInt8()
		{
			int iVal = 0;

			if (BitsInBuffer < 8)
				iVal = -1;
			else
			{

				// Read first byte
				int iFirstByte = m_cirBuf.PeekByte();
				m_cirBuf.Seek(1);
								
				// Read second byte
				int iSecondByte = m_cirBuf.PeekByte();

				if (m_bParseLsbFirst)
					iVal = ((iFirstByte >> m_iBitIndex) | (iSecondByte << (8 - m_iBitIndex))) & 0xff;
				else
				{
					// MSB-first example at offset 3: first byte 0xAB and second byte 0xCD give
					// 0x58 | 0x06 = 0x5E. The offset stays at 3 because exactly eight bits are
					// consumed.
					iVal = ((iFirstByte << m_iBitIndex) & 0xff);
					if (iSecondByte != -1)
						iVal |= (iSecondByte >> (8 - m_iBitIndex));
				}	
				
			}

			return iVal;
		}

		public int ReadInt32()
		{
			int iVal = 0;

			// Fewer than 32 bits buffered return -1 without consuming anything, like ReadInt8.
			if (BitsInBuffer < 32)
				iVal = -1;
			else
			{
				int i1 = ReadInt8();
				int i2 = ReadInt8();
				int i3 = ReadInt8();
				int i4 = ReadInt8();

				if (m_bBigEndian)
					iVal = ((i1 << 24) | (i2 << 16) | (i3 << 8) | i4);
				else
					iVal = ((i1) | (i2 << 8) | (i3 << 16) | (i4 << 24));
			}

			return iVal;
		}
		public int ReadIntX(int iCount)
		{
			int iVal = 0;

			if (iCount > 23 || iCount > BitsInBuffer)
				iVal = -1;
			else
			{
				for (int i = 0; i < iCount; i++)
				{
					// With bits 1, 1, 0 read in order, MSB-first yields 6 and LSB-first yields 3.
					int i1 = ReadInt1();
					if (m_bParseLsbFirst)
						iVal |= i1 << i;
					else
						iVal |= i1 << (iCount - i - 1);
				}
			}

			return iVal;
		}
	}
}
