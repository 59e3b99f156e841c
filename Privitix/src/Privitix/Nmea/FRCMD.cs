using System.Globalization;

namespace Privitix.Nmea
{
	/// <summary>
	/// Command header: "$FRCMD,name,argumentCount", followed by that many argument sentences
	/// (<see cref="FRVAL"/>). <see cref="FRRET"/>, the return of a command, has the same fields.
	/// </summary>
	public class FRCMD : NmeaBase
	{
		public const string NAME = "FRCMD";

		private string m_strSentenceName = null;
		private string m_strCommandName = null;
		private int m_iArgumentCount = 0;

		public FRCMD(string commandName, int argumentCount)
			: this(NAME, commandName, argumentCount)
		{
		}

		protected FRCMD(string sentenceName, string commandName, int argumentCount)
		{
			m_strSentenceName = sentenceName;
			m_strCommandName = commandName;
			m_iArgumentCount = argumentCount;
		}

		public FRCMD(Sentence sentence)
		{
			m_strSentenceName = sentence.Name;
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

		public static bool IsFRCMD(Sentence sentence)
		{
			return IsSentence(sentence, NAME);
		}

		public override Sentence ToSentence()
		{
			return new Sentence(m_strSentenceName, m_strCommandName, m_iArgumentCount.ToString(CultureInfo.InvariantCulture));
		}
	}
}
