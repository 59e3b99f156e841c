using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Privitix.Nmea
{
	/// <summary>
	/// Turns a byte stream into <see cref="Sentence"/> objects. Bytes are kept between writes
	/// until a line ends, so a sentence may arrive split over several reads. Bytes before a '$'
	/// are skipped, a line that starts again with '$' restarts the sentence, and a line without a
	/// valid checksum is dropped.
	/// </summary>
	public class Parser
	{
		private List<byte> m_listBuffer = new List<byte>();
		private Queue<Sentence> m_queueSentences = new Queue<Sentence>();

		/// <summary>
		/// Adds received bytes; every line they complete is parsed at once.
		/// </summary>
		public void Write(byte[] data, int offset, int length)
		{
			for (int i = offset; i < offset + length; i++)
			{
				byte b = data[i];
				if (b == (byte)'$')
				{
					// A sentence starts; anything before it is no sentence.
					m_listBuffer.Clear();
					m_listBuffer.Add(b);
				}
				else if (b == (byte)'\n' || b == (byte)'\r')
				{
					if (m_listBuffer.Count > 0)
					{
						Sentence sentence = Parse(m_listBuffer.ToArray());
						if (sentence != null)
							m_queueSentences.Enqueue(sentence);
					}
					m_listBuffer.Clear();
				}
				else if (m_listBuffer.Count > 0)
				{
					m_listBuffer.Add(b);
				}
			}
		}

		/// <summary>
		/// Returns the next whole sentence, or null when none is buffered.
		/// </summary>
		public Sentence NextSentence()
		{
			return m_queueSentences.Count > 0 ? m_queueSentences.Dequeue() : null;
		}

		/// <summary>
		/// Parses one line "$body*HH" (without CR LF); null when the checksum is missing or wrong.
		/// </summary>
		private static Sentence Parse(byte[] arrLine)
		{
			int iStar = arrLine.Length - 3;
			int iChecksum;
			if (iStar < 1 || arrLine[iStar] != (byte)'*'
				|| !int.TryParse(Encoding.ASCII.GetString(arrLine, iStar + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out iChecksum)
				|| iChecksum != Sentence.Checksum(arrLine, 1, iStar - 1))
			{
				return null;
			}

			string[] arrParts = Encoding.UTF8.GetString(arrLine, 1, iStar - 1).Split(',');
			string[] arrFields = new string[arrParts.Length - 1];
			for (int i = 0; i < arrFields.Length; i++)
				arrFields[i] = Sentence.Unescape(arrParts[i + 1]);
			return new Sentence(Sentence.Unescape(arrParts[0]), arrFields);
		}
	}
}
