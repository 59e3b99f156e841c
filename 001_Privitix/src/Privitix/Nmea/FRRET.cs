using System.Globalization;

namespace Privitix.Nmea
{
	/// <summary>
	/// Command return: "$FRRET,name,argumentCount", the answer to the command of that name,
	/// followed by that many argument sentences (<see cref="FRVAL"/>, or an <see cref="FRERR"/> when
	/// the command failed).
	/// </summary>
	public class FRRET : NmeaBase
	{
		public const string NAME = "FRRET";

		private string m_strCommandName = null;
		private int m_iArgumentCount = 0;

		public FRRET(string commandName, int argumentCount)
		{
			m_strCommandName = commandName;
			m_iArgumentCount = argumentCount;
		}

		public FRRET(Sentence sentence)
		{
			m_strCommandName = NullIfEmpty(sentence.GetField(0));
			m_iArgumentCount = int.Parse(sentence.GetField(1), NumberStyles.None, CultureInfo.InvariantCulture);
		}

		public string CommandName
		{
			get { return m_strCommandName; }
		}

		/// <summary>
		/// The number of argument sentences that follow.
		/// </summary>
		public int ArgumentCount
		{
			get { return m_iArgumentCount; }
		}

		public static bool IsFRRET(Sentence sentence)
		{
			return IsSentence(sentence, NAME);
		}

		public override Sentence ToSentence()
		{
			return new Sentence(NAME, m_strCommandName, m_iArgumentCount.ToString(CultureInfo.InvariantCulture));
		}
	}
}
