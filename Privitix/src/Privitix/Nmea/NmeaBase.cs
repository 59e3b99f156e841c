namespace Privitix.Nmea
{
	/// <summary>
	/// Base of the typed sentences of the tracking-server protocol; each one turns itself into a
	/// <see cref="Sentence"/>.
	/// </summary>
	public abstract class NmeaBase
	{
		/// <summary>
		/// The sentence this object stands for.
		/// </summary>
		public abstract Sentence ToSentence();

		/// <summary>
		/// The sentence as it goes on the wire.
		/// </summary>
		public byte[] ToByteArray()
		{
			return ToSentence().ToByteArray();
		}

		public override string ToString()
		{
			return ToSentence().ToString();
		}

		/// <summary>
		/// True when the sentence has the given name.
		/// </summary>
		protected static bool IsSentence(Sentence sentence, string strName)
		{
			return sentence != null && sentence.Name == strName;
		}

		/// <summary>
		/// An empty field read back as null, so an absent value stays absent.
		/// </summary>
		protected static string NullIfEmpty(string str)
		{
			return string.IsNullOrEmpty(str) ? null : str;
		}
	}
}
