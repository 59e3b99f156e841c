using System.Globalization;

namespace Privitix.Nmea
{
	/// <summary>
	/// Request-data: "$FRRDT,username,interval" asks the server for the positions of a buddy (or
	/// of all buddies, username "_buddies") every interval minutes.
	/// </summary>
	public class FRRDT : NmeaBase
	{
		public const string NAME = "FRRDT";

		private string m_strUsername = null;
		private double m_dblInterval = 0;

		public FRRDT(string username, double intervalMinutes)
		{
			m_strUsername = username;
			m_dblInterval = intervalMinutes;
		}

		public FRRDT(Sentence sentence)
		{
			m_strUsername = NullIfEmpty(sentence.GetField(0));
			m_dblInterval = double.Parse(sentence.GetField(1), NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		public string Username
		{
			get { return m_strUsername; }
		}

		/// <summary>
		/// The interval in minutes.
		/// </summary>
		public double Interval
		{
			get { return m_dblInterval; }
		}

		public static bool IsFRRDT(Sentence sentence)
		{
			return IsSentence(sentence, NAME);
		}

		public override Sentence ToSentence()
		{
			return new Sentence(NAME, m_strUsername, m_dblInterval.ToString("R", CultureInfo.InvariantCulture));
		}
	}
}
