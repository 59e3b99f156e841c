/*
 * Tests WelmeRelClient against a TrackingServer on a loopback port with two accounts, and against
 * scripted servers that serve a single connection. The client reports through events raised on
 * other threads, so each test waits on an event or collection bounded by StandIn.Wait rather than
 * assuming timing. All tests share one collection because the connection pool is static and
 * toggled by one test. The last test drives the internal GateStream through reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privitix.Geo;
using Privitix.Nmea;
using ServerStandIn;
using WelmeRel.Client;
using Xunit;

namespace Privitix.Tests
{
	/// <summary>The tracking-server stand-in on a free port of 127.0.0.1, with two users.</summary>
	internal static class StandIn
	{
		/// <summary>
		/// Milliseconds: the bound for every wait on a client event, the ConnectTimeout used by
		/// most tests, and how long a scripted server keeps its connection open.
		/// </summary>
		public const int Wait = 5000;

		public static TrackingServer Start(string refuseCode = null, string refuseText = null)
		{
			var users = new Dictionary<string, string> { { "relay", "secret" }, { "walker", "pw" } };
			// Port 0 lets the system pick a free port, which tests read back from server.Port;
			// TextWriter.Null discards the server's output.
			var server = new TrackingServer(0, users, refuseCode, refuseText, TextWriter.Null);
			server.Start();
			return server;
		}

		/// <summary>
		/// The port of a server for one connection: it reads the client's login and then runs the
		/// script on the connection.
		/// </summary>
		public static int Scripted(Action<NetworkStream> script)
		{
			// Port 0 here too; the assigned port is read from LocalEndpoint after Start.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			new Thread(() =>
			{
				using (TcpClient server = listener.AcceptTcpClient())
				{
					// Stopping the listener after the first accept means the server serves exactly
					// one connection.
					listener.Stop();
					NetworkStream stream = server.GetStream();
					// One Read of up to 4096 bytes takes whatever the client has sent of its login
					// before the script speaks.
					stream.Read(new byte[4096], 0, 4096);
					script(stream);
					// The connection stays open for Wait milliseconds after the script, so the
					// client does not see a close while the test still checks it; the background
					// thread does not keep the process alive.
					Thread.Sleep(Wait);
				}
			}) { IsBackground = true }.Start();
			// Returned before any accept; the listener is already listening, so a client can
			// connect at once.
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}
	}

	// The connection pool is static, so the clients' tests do not run alongside each other.
	[CollectionDefinition("tracking server")]
	public class TrackingServerCollection { }

	[Collection("tracking server")]
	public class WelmeRelClientTests
	{
		/// <summary>
		/// A fixed UTC time lets tests compare the UTC of a received point exactly.
		/// </summary>
		static readonly DateTime At = new DateTime(2026, 12, 14, 9, 30, 15, DateTimeKind.Utc);

		static TrackPoint Point(double longitude, double latitude)
		{
			return new TrackPoint(new Position(longitude, latitude, 0), new Velocity(0, 90), At);
		}

		static WelmeRelClient Login(TrackingServer server, string user, string password)
		{
			// A ConnectTimeout of Wait keeps a slow host from failing the login.
			var client = new WelmeRelClient("127.0.0.1", server.Port) { ConnectTimeout = StandIn.Wait };
			client.Connect(user, password);
			return client;
		}

		[Theory]
		[InlineData(false, null)]
		[InlineData(false, "example.org")]
		[InlineData(true, null)]
		[InlineData(true, "example.org")]
		public void LogsInAndOut(bool async, string domain)
		{
			using (var server = StandIn.Start())
			{
				var client = new WelmeRelClient("127.0.0.1", server.Port);
				var connected = new ManualResetEvent(false);
				var disconnected = new ManualResetEvent(false);
				client.Connected += c => connected.Set();
				client.Disconnected += c => disconnected.Set();

				// Both modes raise the same events, so waiting on them works even though the
				// asynchronous calls return before the work is done.
				if (async)
					client.ConnectAsync(domain, "relay", "secret");
				else
					client.Connect(domain, "relay", "secret");
				Assert.True(connected.WaitOne(StandIn.Wait));
				Assert.True(client.IsConnected);

				if (async)
					client.DisconnectAsync();
				else
					client.Disconnect();
				Assert.True(disconnected.WaitOne(StandIn.Wait));
				Assert.False(client.IsConnected);
			}
		}

		[Fact]
		public void FailedLoginsThrow()
		{
			using (var server = StandIn.Start())
			{
				var refused = new WelmeRelClient("127.0.0.1", server.Port);
				// A wrong password throws GateAuthenticationException and leaves the client
				// disconnected.
				Assert.Throws<GateAuthenticationException>(() => refused.Connect("relay", "wrong"));
				Assert.False(refused.IsConnected);
			}

			// a listener that takes the connection and never answers
			var silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			try
			{
				// The listener accepts at TCP level without ever being asked for the connection,
				// so the login gets no reply, and a ConnectTimeout of 300 brings
				// GateNoResponseException quickly.
				var client = new WelmeRelClient("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port) { ConnectTimeout = 300 };
				Assert.Throws<GateNoResponseException>(() => client.Connect("relay", "secret"));
				Assert.False(client.IsConnected);
			}
			finally
			{
				silent.Stop();
			}
		}

		[Fact]
		public void PositionsSentComeBackOnRequest()
		{
			using (var server = StandIn.Start())
			{
				// sent blocking by a logged-in user, non-blocking by another, and anonymously
				Login(server, "walker", "pw").SendTrackPoint(Point(13.25, 52.5));
				var relay = Login(server, "relay", "secret");
				var sent = new ManualResetEvent(false);
				relay.TrackPointSent += (c, tp) => sent.Set();
				// TrackPointSent marks the end of the asynchronous send, so the point is at the
				// server before anyone requests it.
				relay.SendTrackPointAsync(Point(-3.5, -20.75));
				Assert.True(sent.WaitOne(StandIn.Wait));
				var anonymous = new WelmeRelClient("127.0.0.1", server.Port);
				// Connect with no arguments logs in anonymously; the buddy list later reports this
				// client as "anonymous".
				anonymous.Connect();
				Assert.True(anonymous.IsConnected);
				anonymous.SendTrackPoint(Point(1, 2));

				// one named user: plain RMC sentences, taken to be that user's
				var reader = Login(server, "relay", "secret");
				var received = new BlockingCollection<string>();
				reader.TrackPointReceived += (c, tp, user) => received.Add(user);
				reader.RequestTrackPoints("walker", 0.005);
				string name;
				Assert.True(received.TryTake(out name, StandIn.Wait));
				Assert.Equal("walker", name);
				// The name differs in case from the one received, so the test expects lookup of
				// the last point to ignore case.
				TrackPoint walker = reader.GetLastTrackPoint("Walker");
				Assert.Equal(new Position(13.25, 52.5, 0), walker.Position);
				Assert.Equal(At, walker.UTC);
				Assert.Equal(new[] { "walker" }, reader.ReceiveUsernameList);
				// A second request while one is active throws InvalidOperationException.
				Assert.Throws<InvalidOperationException>(() => reader.RequestTrackPoints("walker", 1));

				// the buddy list: FRPOS sentences, each with its user
				var buddies = Login(server, "walker", "pw");
				var buddyNames = new BlockingCollection<string>();
				buddies.TrackPointReceived += (c, tp, user) => buddyNames.Add(user);
				buddies.RequestBuddyListTrackPoints(0.005);
				// Events may repeat a user, so the loop ends on the number of distinct names in
				// ReceiveUsernameList, or when a wait times out.
				while (buddies.ReceiveUsernameList.Length < 2 && buddyNames.TryTake(out name, StandIn.Wait)) { }
				// Sorted because the arrival order of the two users is not fixed; the requesting
				// user's own point is not among them.
				Assert.Equal(new[] { "anonymous", "relay" }, buddies.ReceiveUsernameList.OrderBy(n => n));
				Assert.Equal(new Position(-3.5, -20.75, 0), buddies.GetLastTrackPoint("relay").Position);
			}
		}

		[Fact]
		public void PooledConnectionIsReusedBySameLogin()
		{
			// The flag is static, so the finally below turns pooling off again for the other
			// tests.
			WelmeRelClient.ConnectionPoolEnabled = true;
			try
			{
				using (var server = StandIn.Start())
				{
					var first = Login(server, "relay", "secret");
					// Connect returns before the read callback that saw FRSES has started its next
					// read; pooling the stream before then hands later data back to this client.
					Thread.Sleep(200);
					first.Disconnect();
					Assert.False(first.IsConnected);

					var second = Login(server, "relay", "secret");
					Assert.True(second.IsConnected);
					// One connection at the server shows the second login reused the pooled
					// stream.
					Assert.Equal(1, server.ConnectionCount);
					second.Disconnect();
				}
			}
			finally
			{
				WelmeRelClient.ConnectionPoolEnabled = false;
			}
		}

		[Fact]
		public void FailedAnonymousConnectCanBeDisconnected()
		{
			var closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			int port = ((IPEndPoint)closed.LocalEndpoint).Port;
			// Starting and stopping a listener yields a port with nothing behind it, so Connect
			// fails with GateConnectException.
			closed.Stop();
			var client = new WelmeRelClient("127.0.0.1", port);
			Assert.Throws<GateConnectException>(() => client.Connect());
			// Disconnect runs on a task with a bounded wait, so a hang fails the test rather than
			// blocking the run.
			Assert.True(Task.Run(() => client.Disconnect()).Wait(StandIn.Wait));
		}

		[Fact]
		public void PositionWithoutUserAfterBuddyListRequestIsPassedOver()
		{
			int port = StandIn.Scripted(stream =>
			{
				// The session sentence answers the login; the script then waits for the buddy list
				// request.
				byte[] session = new FRSES("s1").ToByteArray();
				stream.Write(session, 0, session.Length);
				// after the buddy list request: an RMC, then a position with its user
				stream.Read(new byte[4096], 0, 4096);
				// Both sentences go out in one write: the RMC carries no user and must be passed
				// over, while the FRPOS is reported as "walker" with the client still connected.
				byte[] positions = new RMC(Point(1, 2)).ToByteArray().Concat(new FRPOS("walker", Point(3, 4)).ToByteArray()).ToArray();
				stream.Write(positions, 0, positions.Length);
			});

			var client = new WelmeRelClient("127.0.0.1", port) { ConnectTimeout = StandIn.Wait };
			var received = new BlockingCollection<string>();
			client.TrackPointReceived += (c, tp, user) => received.Add(user);
			client.Connect("relay", "secret");
			client.RequestBuddyListTrackPoints(1);
			string name;
			Assert.True(received.TryTake(out name, StandIn.Wait));
			Assert.Equal("walker", name);
			Assert.True(client.IsConnected);
			client.Disconnect();
		}

		/// <summary>A client whose checks of the session from other threads than its creator's wait for Go.</summary>
		class HeldClient : WelmeRelClient
		{
			readonly Thread m_owner = Thread.CurrentThread;
			public readonly ManualResetEvent Go = new ManualResetEvent(true);
			public HeldClient(int port) : base("127.0.0.1", port) { }
			/// <summary>
			/// Only threads other than the creator block on Go, so the test thread's own checks
			/// never wait; Go starts set, so nothing blocks until a test resets it.
			/// </summary>
			public override bool IsConnected { get { if (Thread.CurrentThread != m_owner) Go.WaitOne(); return base.IsConnected; } }
		}

		[Fact]
		public void FailedAsyncSendDisconnects()
		{
			using (var server = StandIn.Start())
			{
				var client = new HeldClient(server.Port) { ConnectTimeout = StandIn.Wait };
				client.Connect("relay", "secret");
				client.RequestTrackPoints("walker", 1);
				var errors = new BlockingCollection<Exception>();
				var disconnected = new ManualResetEvent(false);
				client.Error += (c, ex) => errors.Add(ex);
				client.Disconnected += c => disconnected.Set();

				// a send while reading fails; the asynchronous one fails after a synchronous one
				client.Go.Reset();
				client.SendTrackPointAsync(Point(1, 2));
				Assert.Throws<InvalidOperationException>(() => client.SendTrackPoint(Point(1, 2)));
				client.Go.Set();
				Exception error;
				Assert.True(errors.TryTake(out error, StandIn.Wait));
				Assert.IsType<InvalidOperationException>(error);
				Assert.True(disconnected.WaitOne(StandIn.Wait));
				Assert.False(client.IsConnected);
			}
		}

		[Fact]
		public void GateStreamReadsIntoTheCallersBufferWithItsState()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var tcpClient = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
			using (TcpClient server = listener.AcceptTcpClient())
			{
				listener.Stop();
				Type type = typeof(WelmeRelClient).Assembly.GetType("WelmeRel.Client.GateStream");
				// GateStream is created over the client's NetworkStream and TcpClient, through a
				// constructor that may be non-public.
				object gate = Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { tcpClient.GetStream(), tcpClient }, null);
				Func<bool> connected = () => (bool)type.GetProperty("Connected").GetValue(gate, null);
				Assert.True(connected());

				var buffer = new byte[16];
				var done = new BlockingCollection<IAsyncResult>();
				// Reads at most 8 bytes into the buffer from offset 4, passing "state", which must
				// come back as AsyncState.
				type.GetMethod("BeginRead").Invoke(gate, new object[] { buffer, 4, 8, new AsyncCallback(done.Add), "state" });
				server.GetStream().Write(Enumerable.Range(1, 12).Select(i => (byte)i).ToArray(), 0, 12);
				IAsyncResult result;
				Assert.True(done.TryTake(out result, StandIn.Wait));
				Assert.Equal("state", result.AsyncState);
				int read = (int)type.GetMethod("EndRead").Invoke(gate, new object[] { result });
				// TCP may deliver fewer than 8 of the 12 bytes written, but at least one.
				Assert.InRange(read, 1, 8);
				Assert.Equal(new byte[4], buffer.Take(4));
				// The bytes land from offset 4 in order: with read = 8, positions 4 to 11 hold 1
				// to 8 and the first four stay zero.
				Assert.Equal(Enumerable.Range(1, read).Select(i => (byte)i), buffer.Skip(4).Take(read));

				type.GetMethod("Close").Invoke(gate, null);
				// After Close, Connected reports false.
				Assert.False(connected());
			}
		}
	}
}
