/*
 * Wraps an RMC record together with the username it belongs to, and Position, Velocity and UTC all
 * come from that record. Parsing takes the username from field 0 and lets RMC read the remaining
 * fields from offset 1.
 */
using System;

using Privitix.Geo;

namespace Privitix.Nmea
{
	/// <summary>
	/// A position with the username it belongs to: "$FRPOS,username," followed by the fields of
	/// an <see cref="RMC"/> sentence.
	/// </summary>
	public class FRPOS : NmeaBase
	{
		public const string NAME = "FRPOS";

		private string m_strUsername = null;
		private RMC m_rmc = null;

		public FRPOS(string username, TrackPoint trackPoint)
		{
			m_strUsername = username;
			m_rmc = new RMC(trackPoint);
		}

		public FRPOS(Sentence sentence)
		{
			m_strUsername = NullIfEmpty(sentence.GetField(0));
			m_rmc = new RMC(sentence.Fields, 1);
		}

		public string Username
		{
			get { return m_strUsername; }
		}

		public Position Position
		{
			get { return m_rmc.Position; }
		}

		public Velocity Velocity
		{
			get { return m_rmc.Velocity; }
		}

		public DateTime UTC
		{
			get { return m_rmc.UTC; }
		}

		public static bool IsFRPOS(Sentence sentence)
		{
			return IsSentence(sentence, NAME);
		}

		public override Sentence ToSentence()
		{
			string[] arrRmc = m_rmc.ToFields();
			// The array is one slot longer than the RMC fields, so 12 RMC fields become 13: the
			// username comes first and the RMC fields are shifted by one.
			string[] arrFields = new string[arrRmc.Length + 1];
			arrFields[0] = m_strUsername;
			arrRmc.CopyTo(arrFields, 1);
			return new Sentence(NAME, arrFields);
		}
	}
}
