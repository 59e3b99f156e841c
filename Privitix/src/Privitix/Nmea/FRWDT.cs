namespace Privitix.Nmea
{
	/// <summary>
	/// Write-data: "$FRWDT,dataType" announces what the client sends next ("NMEA": RMC sentences).
	/// </summary>
	public class FRWDT : NmeaBase
	{
		public const string NAME = "FRWDT";

		private string m_strDataType = null;

		public FRWDT(string dataType)
		{
			m_strDataType = dataType;
		}

		public FRWDT(Sentence sentence)
		{
			m_strDataType = NullIfEmpty(sentence.GetField(0));
		}

		public string DataType
		{
			get { return m_strDataType; }
		}

		public static bool IsFRWDT(Sentence sentence)
		{
			return IsSentence(sentence, NAME);
		}

		public override Sentence ToSentence()
		{
			return new Sentence(NAME, m_strDataType);
		}
	}
}
