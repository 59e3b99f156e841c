namespace Privitix.Nmea
{
	/// <summary>
	/// Error: "$FRERR,code,message". The answer to a login or a command that failed; inside a
	/// command (see <see cref="Privitix.Nmea.Command.GenericCmd"/>) it marks that command as failed.
	/// </summary>
	public class FRERR : NmeaBase
	{
		public const string NAME = "FRERR";

		private string m_strCode = null;
		private string m_strMessage = null;

		public FRERR(string code, string message)
		{
			m_strCode = code;
			m_strMessage = message;
		}

		public FRERR(Sentence sentence)
		{
			m_strCode = NullIfEmpty(sentence.GetField(0));
			m_strMessage = NullIfEmpty(sentence.GetField(1));
		}

		public string Code
		{
			get { return m_strCode; }
		}

		public string Message
		{
			get { return m_strMessage; }
		}

		public static bool IsFRERR(Sentence sentence)
		{
			return IsSentence(sentence, NAME);
		}

		public override Sentence ToSentence()
		{
			return new Sentence(NAME, m_strCode, m_strMessage);
		}
	}
}
