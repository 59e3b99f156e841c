using System;
using System.Globalization;
using System.Text;

namespace Privitix.Nmea
{
	/// <summary>
	/// One NMEA 0183 sentence: "$NAME,field,...*HH" followed by CR LF, HH being the XOR of the
	/// bytes between '$' and '*' as two hex digits. The line is sent as UTF-8.
	/// Fields are escaped the NMEA way: each reserved or control character is written as '^' and
	/// its code in two hex digits (',' is "^2C", CR is "^0D", '^' itself is "^5E"). Characters
	/// beyond ASCII are sent as UTF-8 bytes unchanged. A null field is sent as an empty field.
	/// </summary>
	public class Sentence
	{
		/// <summary>
		/// Characters that are never sent as they are inside a field, besides the control
		/// characters (below 0x20 and 0x7F).
		/// </summary>
		const string m_strReserved = "$*,!\\^~";

		private string m_strName = null;
		private string[] m_arrFields = null;

		/// <summary>
		/// Creates a sentence from its name (without '$') and its unescaped fields.
		/// </summary>
		public Sentence(string name, params string[] fields)
		{
			if (name == null)
				throw new ArgumentNullException("name");
			m_strName = name;
			m_arrFields = fields != null ? fields : new string[0];
		}

		/// <summary>
		/// The name, e.g. "FRLIN" or "GPRMC".
		/// </summary>
		public string Name
		{
			get { return m_strName; }
		}

		/// <summary>
		/// The fields after the name, unescaped.
		/// </summary>
		public string[] Fields
		{
			get { return m_arrFields; }
		}

		/// <summary>
		/// Returns field iIndex, or null when the sentence has fewer fields.
		/// </summary>
		public string GetField(int iIndex)
		{
			return iIndex < m_arrFields.Length ? m_arrFields[iIndex] : null;
		}

		/// <summary>
		/// The sentence as it goes on the wire, CR LF included, in UTF-8.
		/// </summary>
		public byte[] ToByteArray()
		{
			return Encoding.UTF8.GetBytes(ToString() + "\r\n");
		}

		/// <summary>
		/// The sentence as it goes on the wire, without the closing CR LF.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(Escape(m_strName));
			foreach (string strField in m_arrFields)
			{
				sb.Append(',');
				sb.Append(Escape(strField));
			}
			string strBody = sb.ToString();
			byte[] arrBody = Encoding.UTF8.GetBytes(strBody);
			return "$" + strBody + "*" + Checksum(arrBody, 0, arrBody.Length).ToString("X2");
		}

		/// <summary>
		/// XOR of iLength bytes from iOffset.
		/// </summary>
		public static byte Checksum(byte[] arrData, int iOffset, int iLength)
		{
			byte b = 0;
			for (int i = iOffset; i < iOffset + iLength; i++)
				b ^= arrData[i];
			return b;
		}

		/// <summary>
		/// Writes each reserved or control character of a field as '^' and two hex digits.
		/// </summary>
		public static string Escape(string strField)
		{
			if (strField == null)
				return string.Empty;
			StringBuilder sb = new StringBuilder(strField.Length);
			foreach (char c in strField)
			{
				if (c < 0x20 || c == 0x7F || m_strReserved.IndexOf(c) >= 0)
					sb.Append('^').Append(((int)c).ToString("X2"));
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// The inverse of <see cref="Escape"/>. A '^' that is not followed by two hex digits is
		/// kept as it is.
		/// </summary>
		public static string Unescape(string strField)
		{
			if (strField.IndexOf('^') < 0)
				return strField;
			StringBuilder sb = new StringBuilder(strField.Length);
			for (int i = 0; i < strField.Length; i++)
			{
				int iCode;
				if (strField[i] == '^' && i + 2 < strField.Length
					&& int.TryParse(strField.Substring(i + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out iCode))
				{
					sb.Append((char)iCode);
					i += 2;
				}
				else
					sb.Append(strField[i]);
			}
			return sb.ToString();
		}
	}
}
