using System;
using System.Collections.Generic;

using Privitix.Text;

namespace Privitix.Nmea.Command
{
	/// <summary>
	/// A command, or the return of one, with its arguments: an <see cref="FRCMD"/> or
	/// <see cref="FRRET"/> header naming the command and the number of argument sentences, then
	/// those sentences. Arguments are <see cref="FRVAL"/> values; an <see cref="FRERR"/> among the
	/// arguments of a return means the command failed.
	/// A command read from the wire is <see cref="Completed"/> once all announced arguments have
	/// been added; a command built to send announces as many arguments as were added.
	/// </summary>
	public class GenericCmd
	{
		private string m_strName = null;
		private bool m_bReturn = false;
		/// <summary>
		/// The announced number of arguments, or -1 for a command built to send.
		/// </summary>
		private int m_iArgumentCount = -1;
		private List<Sentence> m_listArguments = new List<Sentence>();

		/// <summary>
		/// Starts a command from its received FRCMD or FRRET header.
		/// </summary>
		public GenericCmd(Sentence header)
		{
			if (FRCMD.IsFRCMD(header))
			{
				FRCMD frcmd = new FRCMD(header);
				m_strName = frcmd.CommandName;
				m_iArgumentCount = frcmd.ArgumentCount;
			}
			else if (FRRET.IsFRRET(header))
			{
				FRRET frret = new FRRET(header);
				m_strName = frret.CommandName;
				m_iArgumentCount = frret.ArgumentCount;
				m_bReturn = true;
			}
			else
				throw new ArgumentException("Not a FRCMD or FRRET sentence: " + header);
		}

		/// <summary>
		/// Starts a command (bReturn false) or a return (true) to send; add its arguments next.
		/// </summary>
		public GenericCmd(string strName, bool bReturn)
		{
			m_strName = strName;
			m_bReturn = bReturn;
		}

		/// <summary>
		/// The command name.
		/// </summary>
		public string Name
		{
			get { return m_strName; }
		}

		/// <summary>
		/// True for a return (FRRET), false for a command (FRCMD).
		/// </summary>
		public bool IsReturn
		{
			get { return m_bReturn; }
		}

		/// <summary>
		/// The number of arguments announced by the header.
		/// </summary>
		public int ArgumentCount
		{
			get { return m_iArgumentCount < 0 ? m_listArguments.Count : m_iArgumentCount; }
		}

		public Sentence[] Arguments
		{
			get { return m_listArguments.ToArray(); }
		}

		public void AddArgument(Sentence sentence)
		{
			m_listArguments.Add(sentence);
		}

		public void AddArgument(NmeaBase nmeaBase)
		{
			AddArgument(nmeaBase.ToSentence());
		}

		/// <summary>
		/// Adds a value as an FRVAL argument.
		/// </summary>
		public void AddValue(TemplateVariable variable)
		{
			AddArgument(new FRVAL(variable));
		}

		/// <summary>
		/// True when every announced argument has arrived.
		/// </summary>
		public bool Completed
		{
			get { return m_listArguments.Count >= ArgumentCount; }
		}

		/// <summary>
		/// The first FRERR argument, or null when there is none.
		/// </summary>
		public FRERR Error
		{
			get
			{
				foreach (Sentence sentence in m_listArguments)
				{
					if (FRERR.IsFRERR(sentence))
						return new FRERR(sentence);
				}
				return null;
			}
		}

		/// <summary>
		/// The value of the first FRVAL argument with this key, or null. Throws FormatException
		/// when that argument is malformed.
		/// </summary>
		public TemplateVariable GetValue(string strKey)
		{
			foreach (Sentence sentence in m_listArguments)
			{
				if (FRVAL.IsFRVAL(sentence) && sentence.GetField(0) == strKey)
					return new FRVAL(sentence).Variable;
			}
			return null;
		}

		/// <summary>
		/// The header followed by the arguments, as they are sent.
		/// </summary>
		public Sentence[] ToSentences()
		{
			List<Sentence> list = new List<Sentence>();
			list.Add(m_bReturn ? new FRRET(m_strName, ArgumentCount).ToSentence() : new FRCMD(m_strName, ArgumentCount).ToSentence());
			list.AddRange(m_listArguments);
			return list.ToArray();
		}

		public override string ToString()
		{
			return (m_bReturn ? FRRET.NAME : FRCMD.NAME) + " " + m_strName + " (" + m_listArguments.Count + "/" + ArgumentCount + ")";
		}
	}
}
