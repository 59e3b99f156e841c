// Stand-in for the WelmeRel tracking server (a server that commands other machines, which
// cannot be had here). It listens on 127.0.0.1 and speaks the protocol through the project's own
// Privitix.Nmea classes: FRLIN logins checked against the users it is given (answered with FRSES
// or FRERR), FRCMD commands answered with FRRET (or FRERR with --refuse-commands), RMC positions
// stored per user after FRWDT("NMEA") and sent back on FRRDT (RMC for a named user, FRPOS for
// "_buddies") at the requested interval, and messages pushed to a logged-in relay from standard
// input: send <user> <phone number> <text>  (text to the end of the line, \n for a line break).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Privitix.Geo;
using Privitix.Nmea;
using Privitix.Nmea.Command;

namespace ServerStandIn
{
	/// <summary>
	/// The server; usable in-process (tests) or through <see cref="Program.Main"/>.
	/// </summary>
	public class TrackingServer : IDisposable
	{
		readonly Dictionary<string, string> m_users;
		readonly string m_refuseCode, m_refuseText;
		readonly TextWriter m_out;
		readonly TcpListener m_listener;
		readonly List<Session> m_sessions = new List<Session>();
		// last position per user name (lower case), with the name as first sent
		readonly Dictionary<string, KeyValuePair<string, TrackPoint>> m_positions = new Dictionary<string, KeyValuePair<string, TrackPoint>>();
		int m_sessionCount;

		/// <param name="port">Port on 127.0.0.1; 0 takes a free one (see <see cref="Port"/>).</param>
		/// <param name="users">User name to password.</param>
		/// <param name="refuseCode">When not null, every client command is answered with FRERR(refuseCode, refuseText).</param>
		public TrackingServer(int port, IDictionary<string, string> users, string refuseCode, string refuseText, TextWriter output)
		{
			m_users = new Dictionary<string, string>(users);
			m_refuseCode = refuseCode;
			m_refuseText = refuseText;
			m_out = TextWriter.Synchronized(output);
			m_listener = new TcpListener(IPAddress.Loopback, port);
		}

		/// <summary>Number of TCP connections accepted so far.</summary>
		public int ConnectionCount { get { return m_sessionCount; } }

		/// <summary>Number of connections open now.</summary>
		public int OpenConnectionCount { get { lock (m_sessions) return m_sessions.Count; } }

		public int Port { get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; } }

		/// <summary>Raised with each proxy message a client sends as a command.</summary>
		public event Action<ProxyMessageCmdBuilder> MessageReceived;

		public void Start()
		{
			m_listener.Start();
			new Thread(AcceptLoop) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			m_listener.Stop();
			lock (m_sessions)
			{
				foreach (Session s in m_sessions.ToArray())
					s.Close();
			}
		}

		void AcceptLoop()
		{
			try
			{
				while (true)
				{
					TcpClient client = m_listener.AcceptTcpClient();
					Session session = new Session(this, client, Interlocked.Increment(ref m_sessionCount));
					lock (m_sessions)
						m_sessions.Add(session);
					new Thread(session.Run) { IsBackground = true }.Start();
				}
			}
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
		}

		Session FindSession(string user)
		{
			lock (m_sessions)
			{
				// the newest login wins
				for (int i = m_sessions.Count - 1; i >= 0; i--)
					if (m_sessions[i].User != null && string.Equals(m_sessions[i].User, user, StringComparison.OrdinalIgnoreCase))
						return m_sessions[i];
			}
			return null;
		}

		/// <summary>
		/// Pushes a message to the relay logged in as <paramref name="user"/> and waits for its
		/// answer. Returns (and prints) "OK" for FRRET, "ERROR code: text" for FRERR, or why
		/// nothing came.
		/// </summary>
		public string Send(string user, string clientAddress, string text, int timeoutMs = 10000)
		{
			Session session = FindSession(user);
			string result = session == null ? "no client logged in as " + user : session.Push(new ProxyMessageCmdBuilder(clientAddress, text), timeoutMs);
			m_out.WriteLine("answer from {0}: {1}", user, result);
			return result;
		}

		/// <summary>Closes the connections of <paramref name="user"/>, as a server that drops a client.</summary>
		public void Drop(string user)
		{
			Session session;
			while ((session = FindSession(user)) != null)
				session.Close();
		}

		class Session
		{
			readonly TrackingServer m_server;
			readonly TcpClient m_client;
			readonly NetworkStream m_stream;
			readonly Parser m_parser = new Parser();
			readonly CmdParser m_cmdParser = new CmdParser();
			readonly int m_id;
			Timer m_timer;
			// set while a pushed command waits for its answer
			string m_answer;
			ManualResetEvent m_answered;

			public string User;

			public Session(TrackingServer server, TcpClient client, int id)
			{
				m_server = server;
				m_client = client;
				m_stream = client.GetStream();
				m_id = id;
				m_cmdParser.GenericCmdFound += OnCommand;
				m_cmdParser.ErrorFound += OnError;
			}

			string Name { get { return "#" + m_id + (User != null ? " " + User : ""); } }

			void Print(string format, params object[] args)
			{
				m_server.m_out.WriteLine("[" + Name + "] " + format, args);
			}

			public void Run()
			{
				Print("connected");
				byte[] buffer = new byte[4096];
				try
				{
					int n;
					while ((n = m_stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						m_parser.Write(buffer, 0, n);
						Sentence sentence;
						while ((sentence = m_parser.NextSentence()) != null)
							Handle(sentence);
					}
				}
				catch (IOException) { }
				catch (ObjectDisposedException) { }
				Close();
			}

			public void Close()
			{
				bool removed;
				lock (m_server.m_sessions)
					removed = m_server.m_sessions.Remove(this);
				if (m_timer != null)
					m_timer.Dispose();
				m_client.Close();
				if (removed)
					Print("disconnected");
			}

			void Write(params Sentence[] sentences)
			{
				lock (m_stream)
				{
					foreach (Sentence s in sentences)
					{
						byte[] data = s.ToByteArray();
						m_stream.Write(data, 0, data.Length);
					}
				}
			}

			void Handle(Sentence sentence)
			{
				if (FRLIN.IsFRLIN(sentence))
				{
					FRLIN login = new FRLIN(sentence);
					string password;
					if (login.Username != null && m_server.m_users.TryGetValue(login.Username, out password) && password == login.Password)
					{
						User = login.Username;
						Print("login accepted{0}", login.Domain != null ? " (domain " + login.Domain + ")" : "");
						Write(new FRSES("S" + m_id).ToSentence());
					}
					else
					{
						Print("login refused for {0}", login.Username);
						Write(new FRERR("LOGIN", "Unknown user or wrong password").ToSentence());
					}
				}
				else if (FRWDT.IsFRWDT(sentence))
					Print("will write {0}", new FRWDT(sentence).DataType);
				else if (RMC.IsRMC(sentence))
				{
					RMC rmc = new RMC(sentence);
					string user = User ?? "anonymous";
					TrackPoint tp = new TrackPoint(rmc.Position, rmc.Velocity, rmc.UTC);
					lock (m_server.m_positions)
						m_server.m_positions[user.ToLower()] = new KeyValuePair<string, TrackPoint>(user, tp);
					Print("position {0}", tp);
				}
				else if (FRRDT.IsFRRDT(sentence))
				{
					FRRDT request = new FRRDT(sentence);
					Print("requests positions of {0} every {1} min", request.Username, request.Interval);
					long period = request.Interval > 0 ? (long)(request.Interval * 60000) : Timeout.Infinite;
					if (m_timer != null)
						m_timer.Dispose();
					m_timer = new Timer(delegate { SendPositions(request.Username); }, null, 0, period);
				}
				else
					m_cmdParser.WriteSentence(sentence);
			}

			void SendPositions(string requested)
			{
				List<Sentence> sentences = new List<Sentence>();
				lock (m_server.m_positions)
				{
					if (requested == "_buddies")
					{
						// every other user that sent a position counts as a buddy
						foreach (KeyValuePair<string, TrackPoint> entry in m_server.m_positions.Values)
							if (!string.Equals(entry.Key, User, StringComparison.OrdinalIgnoreCase))
								sentences.Add(new FRPOS(entry.Key, entry.Value).ToSentence());
					}
					else
					{
						KeyValuePair<string, TrackPoint> entry;
						if (m_server.m_positions.TryGetValue(requested.ToLower(), out entry))
							sentences.Add(new RMC(entry.Value).ToSentence());
					}
				}
				try
				{
					Write(sentences.ToArray());
				}
				catch (Exception) { }
			}

			public string Push(ProxyMessageCmdBuilder cmd, int timeoutMs)
			{
				ManualResetEvent answered = new ManualResetEvent(false);
				lock (this)
				{
					m_answer = null;
					m_answered = answered;
				}
				Write(cmd.ToCommand().ToSentences());
				if (!answered.WaitOne(timeoutMs))
					return "no answer within " + timeoutMs + " ms";
				lock (this)
				{
					m_answered = null;
					return m_answer;
				}
			}

			void Answer(string answer)
			{
				lock (this)
				{
					if (m_answered == null)
					{
						Print("unexpected answer {0}", answer);
						return;
					}
					m_answer = answer;
					m_answered.Set();
				}
			}

			void OnError(CmdParser parser, FRERR err)
			{
				Answer("ERROR " + err.Code + ": " + err.Message);
			}

			void OnCommand(CmdParser parser, GenericCmd cmd)
			{
				if (cmd.IsReturn)
				{
					FRERR err = cmd.Error;
					if (err != null)
						OnError(parser, err);
					else
						Answer("OK");
					return;
				}
				if (!ProxyMessageCmdBuilder.IsProxyMessageCmd(cmd))
				{
					Print("command {0}", cmd);
					Write(new FRERR("UNKNOWN", "Unknown command " + cmd.Name).ToSentence());
					return;
				}
				ProxyMessageCmdBuilder msg = new ProxyMessageCmdBuilder(cmd);
				Print("message from {0}{1}: {2}", msg.ClientAddress, msg.Date.HasValue ? " at " + msg.Date.Value.ToString("yyyy-MM-dd HH:mm:ss") : "", msg.Message);
				if (m_server.MessageReceived != null)
					m_server.MessageReceived(msg);
				if (m_server.m_refuseCode != null)
					Write(new FRERR(m_server.m_refuseCode, m_server.m_refuseText).ToSentence());
				else
					Write(new GenericCmd(cmd.Name, true).ToSentences());
			}
		}
	}

	static class Program
	{
		const string Usage = "usage: ServerStandIn [--port N] [--user name:password]... [--refuse-commands CODE:TEXT]";

		static int Main(string[] args)
		{
			int port = 30175;
			Dictionary<string, string> users = new Dictionary<string, string>();
			string refuseCode = null, refuseText = null;
			for (int i = 0; i < args.Length; i++)
			{
				string value = i + 1 < args.Length ? args[i + 1] : null;
				int colon = value == null ? -1 : value.IndexOf(':');
				if (args[i] == "--port" && value != null && int.TryParse(value, out port))
					i++;
				else if (args[i] == "--user" && colon > 0)
				{
					users[value.Substring(0, colon)] = value.Substring(colon + 1);
					i++;
				}
				else if (args[i] == "--refuse-commands" && colon > 0)
				{
					refuseCode = value.Substring(0, colon);
					refuseText = value.Substring(colon + 1);
					i++;
				}
				else
				{
					Console.Error.WriteLine(Usage);
					return 2;
				}
			}

			TrackingServer server = new TrackingServer(port, users, refuseCode, refuseText, Console.Out);
			server.Start();
			Console.WriteLine("tracking-server stand-in listening on 127.0.0.1:{0}; users: {1}", server.Port, string.Join(", ", users.Keys));
			Console.WriteLine("type: send <user> <phone number> <text>");

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] parts = line.Trim().Split(new char[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 0)
					continue;
				if (parts[0] == "send" && parts.Length == 4)
					server.Send(parts[1], parts[2], parts[3].Replace("\\n", "\n"));
				else
					Console.WriteLine("type: send <user> <phone number> <text>");
			}
			// standard input closed (e.g. started in the background): keep serving
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
