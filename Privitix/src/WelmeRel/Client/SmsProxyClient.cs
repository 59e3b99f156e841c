using System;
using System.Collections.Generic;
using System.Threading;

using Privitix.Nmea;
using Privitix.Nmea.Command;

namespace WelmeRel.Client
{
	/// <summary>
	/// The relay's connection to the tracking server. SMS received by the relay go to the server
	/// as message commands (<see cref="ExecuteCommand"/>), and message commands from the server
	/// are raised as <see cref="MessageFromServer"/> and answered with FRRET, or with FRERR when
	/// the handler throws. Commands travel as custom sentences of the <see cref="WelmeRelClient"/>
	/// session and are assembled by a <see cref="CmdParser"/>.
	/// </summary>
	public class SmsProxyClient : WelmeRelClient
	{
		public new delegate void ConnectedHandle(SmsProxyClient client);
		public new delegate void DisconnectedHandle(SmsProxyClient client);
		public delegate void MessageFromServerHandle(SmsProxyClient client, ProxyMessageCmdBuilder msg);
		public delegate void ConnectionErrorHandle(SmsProxyClient client, Exception ex);

		static NLog.Logger m_nlog = NLog.LogManager.GetCurrentClassLogger();

		private string m_strUsername = null;
		private string m_strPassword = null;
		/// <summary>
		/// When true a lost connection is made again, every m_iReconnectInterval ms until it
		/// succeeds or Disconnect is called.
		/// </summary>
		private bool m_bKeepConnected = false;
		private bool m_bDisconnectCalled = false;
		private int m_iReconnectInterval = 10000;
		private Timer m_timerReconnect = null;

		private int m_iCommandTimeout = 60000;
		private CmdParser m_cmdParser = new CmdParser();

		/// <summary>
		/// Held while a command waits for its answer, so one command is outstanding at a time.
		/// </summary>
		private readonly object m_oCommandLock = new object();
		private ManualResetEvent m_evAnswer = new ManualResetEvent(false);
		private bool m_bWaitingForAnswer = false;
		private GenericCmd m_cmdAnswer = null;
		private FRERR m_frerrAnswer = null;

		/// <summary>
		/// Message commands from the server, handled one after another in arrival order on a
		/// pool thread, so the read thread keeps reading meanwhile.
		/// </summary>
		private Queue<GenericCmd> m_queueServerCommands = new Queue<GenericCmd>();
		private bool m_bServerCommandWorkerRunning = false;

		public SmsProxyClient(string strHostname, int iPort, string strUsername, string strPassword, bool bKeepConnected)
			: base(strHostname, iPort)
		{
			m_strUsername = strUsername;
			m_strPassword = strPassword;
			m_bKeepConnected = bKeepConnected;
			m_cmdParser.GenericCmdFound += new CmdParser.GenericCmdFoundHandle(m_cmdParser_GenericCmdFound);
			m_cmdParser.ErrorFound += new CmdParser.ErrorFoundHandle(m_cmdParser_ErrorFound);
		}

		/// <summary>
		/// Occurs when the client has logged in (also after a reconnect).
		/// </summary>
		public new event ConnectedHandle Connected;

		/// <summary>
		/// Occurs when the connection is closed or lost.
		/// </summary>
		public new event DisconnectedHandle Disconnected;

		/// <summary>
		/// Occurs for each message command from the server. When the handler returns the server
		/// gets FRRET; when it throws, FRERR with the exception's type and message.
		/// </summary>
		public event MessageFromServerHandle MessageFromServer;

		/// <summary>
		/// Occurs when connecting fails or the connection breaks.
		/// </summary>
		public event ConnectionErrorHandle ConnectionError;

		/// <summary>
		/// Time in milliseconds between reconnect attempts after a lost connection.
		/// </summary>
		public int ReconnectInterval
		{
			get { return m_iReconnectInterval; }
			set { m_iReconnectInterval = value; }
		}

		/// <summary>
		/// Time in milliseconds ExecuteCommand waits for the server's answer.
		/// </summary>
		public int CommandTimeout
		{
			get { return m_iCommandTimeout; }
			set { m_iCommandTimeout = value; }
		}

		/// <summary>
		/// Logs in with the credentials given to the constructor. With bWait true the call blocks
		/// until the login succeeded and throws a <see cref="GateException"/> when it failed;
		/// with false it returns at once and the result comes through the events.
		/// </summary>
		public void Connect(bool bWait)
		{
			m_bDisconnectCalled = false;
			if (bWait)
			{
				try
				{
					Connect(m_strUsername, m_strPassword);
				}
				catch (GateException)
				{
					throw;
				}
				catch (Exception ex)
				{
					throw new GateConnectException("Could not connect to server", ex);
				}
			}
			else
				ConnectAsync(m_strUsername, m_strPassword);
		}

		/// <summary>
		/// Closes the connection; no reconnect follows.
		/// </summary>
		public override void Disconnect()
		{
			m_StopReconnecting();
			base.Disconnect();
		}

		/// <summary>
		/// Closes the connection without waiting; no reconnect follows.
		/// </summary>
		public override void DisconnectAsync()
		{
			m_StopReconnecting();
			base.DisconnectAsync();
		}

		private void m_StopReconnecting()
		{
			m_bDisconnectCalled = true;
			Timer timer = Interlocked.Exchange(ref m_timerReconnect, null);
			if (timer != null)
				timer.Dispose();
		}

		/// <summary>
		/// Sends the message command and waits for the server's FRRET. Throws
		/// <see cref="GateCommandException"/> when the server answers FRERR,
		/// <see cref="GateNoResponseException"/> when no answer comes in time and
		/// <see cref="GateDisconnectedException"/> when the connection is lost meanwhile.
		/// </summary>
		public void ExecuteCommand(ProxyMessageCmdBuilder cmd)
		{
			Sentence[] arrSentences = cmd.ToCommand().ToSentences();
			lock (m_oCommandLock)
			{
				m_cmdAnswer = null;
				m_frerrAnswer = null;
				m_evAnswer.Reset();
				m_bWaitingForAnswer = true;
				try
				{
					m_SendSentences(arrSentences);
					if (!m_evAnswer.WaitOne(m_iCommandTimeout))
						throw new GateNoResponseException("No answer from server to " + ProxyMessageCmdBuilder.COMMAND_NAME);
				}
				finally
				{
					m_bWaitingForAnswer = false;
				}

				if (m_frerrAnswer != null)
					throw new GateCommandException(m_frerrAnswer.Code, m_frerrAnswer.Message);
				if (m_cmdAnswer == null)
					throw new GateDisconnectedException("Connection lost while waiting for the answer");
				FRERR frerr = m_cmdAnswer.Error;
				if (frerr != null)
					throw new GateCommandException(frerr.Code, frerr.Message);
			}
		}

		/// <summary>
		/// Logs in once and reports whether it worked.
		/// </summary>
		public static bool TestServerConnection(string serverAddress, int serverPort, string userName, string password)
		{
			SmsProxyClient client = new SmsProxyClient(serverAddress, serverPort, userName, password, false);
			try
			{
				client.Connect(true);
				return true;
			}
			catch (Exception ex)
			{
				m_nlog.Info("TestServerConnection failed: {0}", ex.Message);
				return false;
			}
			finally
			{
				client.Disconnect();
			}
		}

		protected override void OnConnected()
		{
			base.OnConnected();
			if (Connected != null)
				Connected(this);
		}

		protected override void OnDisconnected()
		{
			base.OnDisconnected();
			// No read feeds the parser any more, so a command left half assembled is dropped here,
			// before the next session's sentences arrive.
			m_cmdParser.Reset();
			// A command still waiting fails now instead of at its timeout.
			m_evAnswer.Set();
			if (Disconnected != null)
				Disconnected(this);
			if (m_bKeepConnected && !m_bDisconnectCalled)
				m_ScheduleReconnect();
		}

		protected override void OnError(Exception ex)
		{
			base.OnError(ex);
			if (ConnectionError != null)
				ConnectionError(this, ex);
		}

		protected override void OnCustomNmeaDataReceived(Sentence sentence)
		{
			m_cmdParser.WriteSentence(sentence);
		}

		private void m_ScheduleReconnect()
		{
			m_nlog.Info("Connection lost, reconnecting in {0} ms", m_iReconnectInterval);
			Timer timerOld = Interlocked.Exchange(ref m_timerReconnect,
				new Timer(new TimerCallback(m_Reconnect), null, m_iReconnectInterval, Timeout.Infinite));
			if (timerOld != null)
				timerOld.Dispose();
		}

		private void m_Reconnect(object state)
		{
			if (m_bDisconnectCalled || IsConnected)
				return;
			try
			{
				Connect(m_strUsername, m_strPassword);
			}
			catch (Exception ex)
			{
				m_nlog.Warn("Reconnect failed: {0}", ex.Message);
				if (!m_bDisconnectCalled)
					m_ScheduleReconnect();
			}
		}

		/// <summary>
		/// Sends the sentences of one command together, so no other sentence gets between them.
		/// </summary>
		private void m_SendSentences(Sentence[] arrSentences)
		{
			lock (oLock)
			{
				foreach (Sentence sentence in arrSentences)
					SendCustomSentence(sentence);
			}
		}

		private void m_cmdParser_ErrorFound(CmdParser parser, FRERR err)
		{
			if (m_bWaitingForAnswer)
			{
				m_frerrAnswer = err;
				m_evAnswer.Set();
			}
			else
				m_nlog.Warn("FRERR from server: {0} {1}", err.Code, err.Message);
		}

		private void m_cmdParser_GenericCmdFound(CmdParser parser, GenericCmd cmd)
		{
			if (cmd.IsReturn)
			{
				if (m_bWaitingForAnswer)
				{
					m_cmdAnswer = cmd;
					m_evAnswer.Set();
				}
				else
					m_nlog.Warn("Unexpected answer from server: {0}", cmd);
				return;
			}

			lock (m_queueServerCommands)
			{
				m_queueServerCommands.Enqueue(cmd);
				if (!m_bServerCommandWorkerRunning)
				{
					m_bServerCommandWorkerRunning = true;
					ThreadPool.QueueUserWorkItem(new WaitCallback(m_HandleServerCommands));
				}
			}
		}

		private void m_HandleServerCommands(object state)
		{
			while (true)
			{
				GenericCmd cmd;
				lock (m_queueServerCommands)
				{
					if (m_queueServerCommands.Count == 0)
					{
						m_bServerCommandWorkerRunning = false;
						return;
					}
					cmd = m_queueServerCommands.Dequeue();
				}
				m_HandleServerCommand(cmd);
			}
		}

		/// <summary>
		/// Raises MessageFromServer for a message command and answers it.
		/// </summary>
		private void m_HandleServerCommand(GenericCmd cmd)
		{
			Sentence[] arrAnswer;
			try
			{
				if (!ProxyMessageCmdBuilder.IsProxyMessageCmd(cmd))
					throw new NotSupportedException("Unknown command " + cmd.Name);
				ProxyMessageCmdBuilder msg = new ProxyMessageCmdBuilder(cmd);
				if (MessageFromServer != null)
					MessageFromServer(this, msg);
				arrAnswer = new GenericCmd(cmd.Name, true).ToSentences();
			}
			catch (Exception ex)
			{
				m_nlog.Warn("Message from server failed: {0}", ex.Message);
				arrAnswer = new Sentence[] { new FRERR(ex.GetType().Name, ex.Message).ToSentence() };
			}

			try
			{
				m_SendSentences(arrAnswer);
			}
			catch (Exception ex)
			{
				m_nlog.Warn("Could not answer the server: {0}", ex.Message);
			}
		}
	}
}
