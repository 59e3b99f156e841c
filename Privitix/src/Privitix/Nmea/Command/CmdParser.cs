using System.Runtime.CompilerServices;

namespace Privitix.Nmea.Command {
	/// <summary>
	/// Class that represents a parser for command objects.
	/// </summary>
	public class CmdParser
	{
		/// <summary><see cref="GenericCmdFound"/> is called every time a command is found.</summary>
		public delegate void GenericCmdFoundHandle(CmdParser parser,GenericCmd cmd);
		/// <summary><see cref="ErrorFound"/> is called every time a error command is found.</summary>
		public delegate void ErrorFoundHandle(CmdParser parser,FRERR err);

		/// <summary>
		/// Holds the command being assembled; a new FRCMD or FRRET replaces any unfinished one,
		/// which is dropped without notification.
		/// </summary>
		GenericCmd m_cmdCurrent = null;

		ErrorFoundHandle ErrorFoundHandler = null;
		GenericCmdFoundHandle GenericCmdFoundHandler = null;

		/// <summary>Is called every time a command has been detected.</summary>
		public event GenericCmdFoundHandle GenericCmdFound
		{
			// Synchronized locks on this instance; only subscribing and unsubscribing take the
			// lock.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{GenericCmdFoundHandler += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{GenericCmdFoundHandler -= value;}
		}

		/// <summary>Is called every time a error has been detected.</summary>
		public event ErrorFoundHandle ErrorFound
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{ErrorFoundHandler += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{ErrorFoundHandler -= value;}
		}

		/// <summary>Used to parse sentence objects represented as a <see cref="NmeaBase"/> that is 
		/// part of a command sequence</summary>
		/// <param name="nmeaBase"><see cref="NmeaBase"/> object to parse.</param>
		public void WriteSentence(NmeaBase nmeaBase)
		{
			if(nmeaBase != null)
				WriteSentence(nmeaBase.ToSentence());
		}

		/// <summary>
		/// Used to parse a sentence that is part of a command sequence
		/// </summary>
		/// <param name="sentence"><see cref="Sentence"/> object to parse.</param>
		public virtual void WriteSentence(Sentence sentence)
		{
			if(sentence != null)
			{
				// An FRERR is reported only when no command is being assembled; while one is open,
				// it is added to that command as an argument.
				if(m_cmdCurrent == null && FRERR.IsFRERR(sentence))
				{
					ErrorFoundHandle errorFound = ErrorFoundHandler;
					if(errorFound != null)
					{
						FRERR frerr = new FRERR(sentence);
						errorFound(this,frerr);
					}
				}
				else if(FRCMD.IsFRCMD(sentence) || FRRET.IsFRRET(sentence))
					m_cmdCurrent = new GenericCmd(sentence);
				else if(m_cmdCurrent != null)
					m_cmdCurrent.AddArgument(sentence);
			}

			// Completion is checked on every call, including a null sentence.
			if(m_cmdCurrent != null && m_cmdCurrent.Completed)
			{
				OnGenericCmdFound(m_cmdCurrent);
				// Cleared after notifying, so the next sentence starts a new command.
				m_cmdCurrent = null;
			}
		}

		/// <summary>
		/// Called every time a command has been detected in the command sequence.
		/// </summary>
		/// <param name="genCmd">The command parsed.</param>
		protected virtual void OnGenericCmdFound(GenericCmd genCmd)
		{
			GenericCmdFoundHandle cmdFound = GenericCmdFoundHandler;
			if(cmdFound != null)
				cmdFound(this,genCmd);
		}

		/// <summary>
		/// Resets the current command that is being parsed.
		/// </summary>
		public void Reset()
		{
			// Any partly assembled command is discarded without raising an event.
			m_cmdCurrent = null;
		}
	}
}
