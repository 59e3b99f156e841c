using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Privitix.Nmea;
using Privitix.Nmea.Command;
using ServerStandIn;
using WelmeRel.Client;
using Xunit;

namespace Privitix.Tests
{
	/// <summary>
	/// xUnit runs test classes in the same collection one after another, so these tests never run
	/// at the same time as other users of the tracking server.
	/// </summary>
	[Collection("tracking server")]
	public class SmsProxyClientTests
	{
		/// <summary>
		/// Connects before returning, so a refused login surfaces here as a thrown exception, which
		/// GateExceptionsCrossRemoting relies on.
		/// </summary>
		static SmsProxyClient Relay(TrackingServer server, string password = "secret")
		{
			var client = new SmsProxyClient("127.0.0.1", server.Port, "relay", password, false) { CommandTimeout = StandIn.Wait };
			client.Connect(true);
			return client;
		}

		[Theory]
		[InlineData(null, null)]
		[InlineData("BUSY", "Queue full, try later")]
		public void ExecuteCommandWaitsForTheServersAnswer(string refuseCode, string refuseText)
		{
			using (var server = StandIn.Start(refuseCode, refuseText))
			{
				// The server raises MessageReceived on its own thread, so a blocking collection
				// lets the test wait for it with a timeout.
				var received = new BlockingCollection<ProxyMessageCmdBuilder>();
				server.MessageReceived += received.Add;
				var relay = Relay(server);
				var sms = new ProxyMessageCmdBuilder("+46701234567", "Hi, there", new DateTime(2026, 12, 14, 8, 5, 9));

				if (refuseCode == null)
					relay.ExecuteCommand(sms);
				else
				{
					var ex = Assert.Throws<GateCommandException>(() => relay.ExecuteCommand(sms));
					Assert.Equal(refuseCode, ex.Code);
					Assert.Equal(refuseText, ex.Message);
				}

				ProxyMessageCmdBuilder got;
				// A refused command is still checked to have reached the server intact, so the
				// refusal is the server's answer and not a failed send.
				Assert.True(received.TryTake(out got, StandIn.Wait));
				Assert.Equal("+46701234567", got.ClientAddress);
				Assert.Equal("Hi, there", got.Message);
				Assert.Equal(new DateTime(2026, 12, 14, 8, 5, 9), got.Date);
				relay.Disconnect();
			}
		}

		/// <summary>
		/// A throwing handler makes the client answer "ERROR ", then the exception type name and
		/// message.
		/// </summary>
		[Theory]
		[InlineData(false, "OK")]
		[InlineData(true, "ERROR InvalidOperationException: modem gone")]
		public void MessageFromServerIsRaisedAndAnswered(bool handlerThrows, string answer)
		{
			// The text mixes a comma, "$" and "*" (NMEA sentence and checksum marks), a newline
			// and non-ASCII characters, all of which must survive the sentence encoding.
			const string text = "Meet at 5, gate $3*\nПривет 你好";
			using (var server = StandIn.Start())
			{
				var relay = Relay(server);
				ProxyMessageCmdBuilder got = null;
				relay.MessageFromServer += (c, msg) =>
				{
					got = msg;
					if (handlerThrows)
						throw new InvalidOperationException("modem gone");
				};

				Assert.Equal(answer, server.Send("relay", "+4670 765", text, StandIn.Wait));
				Assert.Equal("+4670 765", got.ClientAddress);
				Assert.Equal(text, got.Message);
				relay.Disconnect();
			}
		}

		[Theory]
		[InlineData("secret", true)]
		[InlineData("wrong", false)]
		public void TestServerConnectionReportsWhetherLoginWorks(string password, bool expected)
		{
			using (var server = StandIn.Start())
			{
				Assert.Equal(expected, SmsProxyClient.TestServerConnection("127.0.0.1", server.Port, "relay", password));
				// a refused login leaves no connection open either
				Assert.True(SpinWait.SpinUntil(() => server.OpenConnectionCount == 0, StandIn.Wait));
			}
		}

		[Fact]
		public void GateExceptionsCrossRemoting()
		{
			// What SmsProxy.Start throws reaches a remote caller as the same exception.
			using (var server = StandIn.Start())
			{
				// The wrong password gives a real authentication exception, and two more gate
				// exceptions are built directly for the round trip.
				var refused = Assert.Throws<GateAuthenticationException>(() => Relay(server, "wrong"));
				foreach (GateException ex in new GateException[] { refused, new GateNoResponseException("No answer"), new GateDisconnectedException("Server disconnected") })
				{
					var stream = new MemoryStream();
					// A BinaryFormatter round trip only works if each exception type is
					// serializable; the copy must keep both type and message.
					new BinaryFormatter().Serialize(stream, ex);
					stream.Position = 0;
					object copy = new BinaryFormatter().Deserialize(stream);
					Assert.IsType(ex.GetType(), copy);
					Assert.Equal(ex.Message, ((Exception)copy).Message);
				}
			}
		}

		[Fact]
		public void ReconnectsWhenTheServerDropsTheConnection()
		{
			using (var server = StandIn.Start())
			{
				var relay = new SmsProxyClient("127.0.0.1", server.Port, "relay", "secret", true) { ReconnectInterval = 100, CommandTimeout = StandIn.Wait };
				// Counting Connected with a semaphore lets the first connect and the later
				// reconnect each be waited for separately.
				var connected = new Semaphore(0, 10);
				var disconnected = new ManualResetEvent(false);
				relay.Connected += c => connected.Release();
				relay.Disconnected += c => disconnected.Set();
				relay.Connect(true);
				Assert.True(connected.WaitOne(StandIn.Wait));

				server.Drop("relay");
				Assert.True(disconnected.WaitOne(StandIn.Wait));
				Assert.True(connected.WaitOne(StandIn.Wait));
				Assert.True(relay.IsConnected);
				// Two connections on the server show the client opened a new socket instead of
				// keeping the dropped one.
				Assert.Equal(2, server.ConnectionCount);
				relay.ExecuteCommand(new ProxyMessageCmdBuilder("+46701234567", "after reconnect"));

				// after a disconnect of its own, asynchronous too, it stays disconnected
				disconnected.Reset();
				relay.DisconnectAsync();
				Assert.True(disconnected.WaitOne(StandIn.Wait));
				// Waiting a full second without a new Connected event shows that no reconnect
				// follows a disconnect the client asked for.
				Assert.False(connected.WaitOne(1000));
				Assert.False(relay.IsConnected);
			}
		}

		/// <summary>
		/// A client of a server that takes the login and then runs the script on the connection.
		/// </summary>
		static SmsProxyClient ScriptedServer(Action<NetworkStream> script)
		{
			return new SmsProxyClient("127.0.0.1", StandIn.Scripted(script), "relay", "secret", false);
		}

		[Fact]
		public void CommandArrivingWithTheSessionIsKept()
		{
			// The server's first command starts in the same read as FRSES and ends a moment later
			// (a race with the login's end, so tried several times).
			for (int i = 0; i < 10; i++)
			{
				// FRSES and the first sentence of a command are written in one write, so they land
				// in the same read; the rest follows 100 ms later.
				var relay = ScriptedServer(stream =>
				{
					Sentence[] command = new ProxyMessageCmdBuilder("+4670", "first").ToCommand().ToSentences();
					byte[] start = new FRSES("s1").ToByteArray().Concat(command[0].ToByteArray()).ToArray();
					stream.Write(start, 0, start.Length);
					Thread.Sleep(100);
					foreach (Sentence sentence in command.Skip(1))
						stream.Write(sentence.ToByteArray(), 0, sentence.ToByteArray().Length);
				});
				var received = new BlockingCollection<string>();
				relay.MessageFromServer += (c, msg) => received.Add(msg.Message);
				relay.Connect(true);
				string first;
				Assert.True(received.TryTake(out first, StandIn.Wait));
				Assert.Equal("first", first);
				relay.Disconnect();
			}
		}

		[Fact]
		public void MessagesSentBackToBackAllArrive()
		{
			// Data that arrives while the next read is being started must not end the reading.
			const int count = 500;
			var relay = ScriptedServer(stream =>
			{
				byte[] session = new FRSES("s1").ToByteArray();
				stream.Write(session, 0, session.Length);
				// A background reader drains whatever the client writes back, so the client's
				// answers never fill the socket buffer and stall the test.
				new Thread(() => { while (stream.Read(new byte[4096], 0, 4096) > 0) { } }) { IsBackground = true }.Start();
				// The fixed seed makes the random pauses between messages the same on every run.
				var random = new Random(1);
				for (int i = 0; i < count; i++)
				{
					foreach (Sentence sentence in new ProxyMessageCmdBuilder("+4670", "message " + i).ToCommand().ToSentences())
					{
						byte[] bytes = sentence.ToByteArray();
						stream.Write(bytes, 0, bytes.Length);
					}
					Thread.SpinWait(random.Next(20000));
				}
			});
			int received = 0;
			relay.MessageFromServer += (c, msg) => Interlocked.Increment(ref received);
			relay.Connect(true);
			// Polls up to 50 times 100 ms, about 5 s, for all 500 messages.
			for (int i = 0; i < 50 && received < count; i++)
				Thread.Sleep(100);
			Assert.Equal(count, received);
			relay.Disconnect();
		}
	}
}
