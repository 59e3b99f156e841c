/*
 * Turns the login answer "$FRSES,session" into a typed object and back: one constructor takes the
 * session value, the other reads it from a parsed sentence.
 */
namespace Privitix.Nmea
{
	/// <summary>
	/// Session: "$FRSES,session", the server's answer to a login that succeeded.
	/// </summary>
	public class FRSES : NmeaBase
	{
		public const string NAME = "FRSES";

		private string m_strSession = null;

		public FRSES(string session)
		{
			m_strSession = session;
		}

		public FRSES(Sentence sentence)
		{
			// NullIfEmpty makes an empty first field read back as a null session.
			m_strSession = NullIfEmpty(sentence.GetField(0));
		}

		public string Session
		{
			get { return m_strSession; }
		}

		public static bool IsFRSES(Sentence sentence)
		{
			// Matches only the exact name "FRSES".
			return IsSentence(sentence, NAME);
		}

		public override Sentence ToSentence()
		{
			return new Sentence(NAME, m_strSession);
		}
	}
}
