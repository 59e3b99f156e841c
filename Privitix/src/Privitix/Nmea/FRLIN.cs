/*
 * Carries a domain, username and password login in both directions. It is either built from values
 * and turned into a Sentence by ToSentence, or read field by field from a received Sentence. Empty
 * received fields become null, so a round trip keeps null for missing values.
 */
namespace Privitix.Nmea
{
	/// <summary>
	/// Login: "$FRLIN,domain,username,password". Any of the three may be null (sent empty).
	/// </summary>
	public class FRLIN : NmeaBase
	{
		public const string NAME = "FRLIN";

		private string m_strDomain = null;
		private string m_strUsername = null;
		private string m_strPassword = null;

		public FRLIN(string domain, string username, string password)
		{
			m_strDomain = domain;
			m_strUsername = username;
			m_strPassword = password;
		}

		public FRLIN(Sentence sentence)
		{
			// Field 0 is the first field after the sentence name, as in the layout above.
			m_strDomain = NullIfEmpty(sentence.GetField(0));
			m_strUsername = NullIfEmpty(sentence.GetField(1));
			m_strPassword = NullIfEmpty(sentence.GetField(2));
		}

		public string Domain
		{
			get { return m_strDomain; }
		}

		public string Username
		{
			get { return m_strUsername; }
		}

		public string Password
		{
			get { return m_strPassword; }
		}

		public static bool IsFRLIN(Sentence sentence)
		{
			return IsSentence(sentence, NAME);
		}

		public override Sentence ToSentence()
		{
			return new Sentence(NAME, m_strDomain, m_strUsername, m_strPassword);
		}
	}
}
