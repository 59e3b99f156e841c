using System;

using Privitix.Text;

namespace Privitix.Nmea
{
	/// <summary>
	/// A command argument: "$FRVAL,key,value string", the value string being
	/// <see cref="TemplateVariable.ToFRVALValueString"/> (length, ',', value, type name).
	/// </summary>
	public class FRVAL : NmeaBase
	{
		public const string NAME = "FRVAL";

		private TemplateVariable m_variable = null;

		public FRVAL(TemplateVariable variable)
		{
			m_variable = variable;
		}

		/// <summary>
		/// Throws FormatException when the value string is malformed.
		/// </summary>
		public FRVAL(Sentence sentence)
		{
			m_variable = TemplateVariable.FromFRVALValueString(sentence.GetField(0) ?? string.Empty, sentence.GetField(1) ?? string.Empty);
		}

		public TemplateVariable Variable
		{
			get { return m_variable; }
		}

		public static bool IsFRVAL(Sentence sentence)
		{
			return IsSentence(sentence, NAME);
		}

		public override Sentence ToSentence()
		{
			return new Sentence(NAME, m_variable.Key, m_variable.ToFRVALValueString());
		}
	}
}
