namespace Privitix.Nmea
{
	/// <summary>
	/// Command return: "$FRRET,name,argumentCount", the answer to the command of that name,
	/// followed by that many argument sentences (<see cref="FRVAL"/>, or an <see cref="FRERR"/> when
	/// the command failed).
	/// </summary>
	public class FRRET : FRCMD
	{
		public new const string NAME = "FRRET";

		public FRRET(string commandName, int argumentCount)
			: base(NAME, commandName, argumentCount)
		{
		}

		public FRRET(Sentence sentence)
			: base(sentence)
		{
		}

		public static bool IsFRRET(Sentence sentence)
		{
			return IsSentence(sentence, NAME);
		}
	}
}
