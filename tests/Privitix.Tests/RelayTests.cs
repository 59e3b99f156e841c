using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using Privitix.Nmea.Command;
using Privitix.Sms.SmsLib;
using ServerStandIn;
using WelmeRel.SmsProxy;
using WelmeRel.SmsProxyRemotable;
using Xunit;

namespace Privitix.Tests
{
    /// <summary>
    /// The relay as the program joins it: SmsProxy (and SmsProxyRemotable around it) with the
    /// modem stand-in on a pseudo-terminal and the tracking-server stand-in on 127.0.0.1.
    /// </summary>
    [Collection("Modem")]
    public class RelayTests : IDisposable
    {
        // SmsProxy polls the modem every 10 s.
        const int PollWait = 25000;
        readonly ModemStandInFixture modem;
        readonly TrackingServer server = StandIn.Start();
        /// <summary>
        /// The configuration file is looked for beside the SmsProxy assembly. Dispose deletes it,
        /// so a file saved by one test never makes a later LoadConfiguration succeed.
        /// </summary>
        readonly string configFile = Path.GetDirectoryName(typeof(SmsProxy).Assembly.Location) + @"\WelmeRel.SmsProxy.config";

        public RelayTests(ModemStandInFixture modem)
        {
            this.modem = modem;
            // The modem fixture is shared by the "Modem" collection, so each test starts it again
            // before using it.
            modem.Start();
        }

        public void Dispose()
        {
            server.Dispose();
            // ConfigurationFileRoundTrip expects its first load to fail, and that only holds
            // because this delete runs after every test.
            File.Delete(configFile);
        }

        SerialConnection.SerialPortInfo Port()
        {
            // MaxBaudRate matches the 115200 baud that every Start call asks for.
            return new SerialConnection.SerialPortInfo { Name = modem.PortName, Description = "modem stand-in", MaxBaudRate = 115200 };
        }

        string[] SentTo(string number)
        {
            // The trailing space after the number keeps a longer number with the same prefix from
            // matching.
            return modem.Sent().Where(line => line.StartsWith("to=" + number + " ")).ToArray();
        }

        /// <summary>The modem's SMS store, once empty or after the wait.</summary>
        string StoreOnceEmptied(int wait)
        {
            // Polls every 100 ms for at most wait/100 tries; 5000 gives 50 tries, about 5 s. The
            // final read returns whatever is left, so a failing assertion shows the remaining
            // store.
            for (int i = 0; i < wait / 100 && File.ReadAllText(Path.Combine(modem.Dir, "store.txt")).Trim().Length > 0; i++)
                Thread.Sleep(100);
            return File.ReadAllText(Path.Combine(modem.Dir, "store.txt")).Trim();
        }

        [Fact]
        public void RelayCarriesSmsBothWays()
        {
            // The server raises MessageReceived on its own thread, and the blocking collection
            // hands each message to the test with a timeout.
            var atServer = new BlockingCollection<ProxyMessageCmdBuilder>();
            server.MessageReceived += atServer.Add;
            // The SMS is stored before the relay starts, so the relay must pick it up on its first
            // poll. The newline and Cyrillic text must arrive unchanged.
            modem.Receive("relay-in", "+46701234567", "Hej, server! Привет\nline two");
            // Seventeen characters repeated six times gives 102; the Cyrillic forces UCS2, so the
            // text cannot fit one message and is expected as two parts.
            string longText = string.Concat(Enumerable.Repeat("Ring me, Привет. ", 6));

            using (var relay = new SmsProxy())
            {
                relay.Start("127.0.0.1", server.Port, "relay", "secret", Port(), 115200, 5000, "0000");
                Assert.True(relay.IsRunning && relay.IsPhoneConnected && relay.IsServerConnected);

                ProxyMessageCmdBuilder inbound;
                // Waits up to PollWait, 25 s, which covers more than one 10 s poll.
                Assert.True(atServer.TryTake(out inbound, PollWait));
                Assert.Equal("+46701234567", inbound.ClientAddress);
                Assert.Equal("Hej, server! Привет\nline two", inbound.Message);
                Assert.True(inbound.Date.HasValue);
                // deleted from the modem once the server took it
                Assert.Equal("", StoreOnceEmptied(5000));

                Assert.Equal("OK", server.Send("relay", "+46709876543", longText, PollWait));
                string[] parts = SentTo("+46709876543");
                Assert.Equal(2, parts.Length);
                Assert.All(parts, part => Assert.Contains(" enc=ucs2 ", part));
                // The offset 6 is the length of " text=". Joining what follows it in both parts
                // must rebuild the original, so no character may be lost or doubled at the split.
                Assert.Equal(longText, string.Concat(parts.Select(part => part.Substring(part.IndexOf(" text=") + 6))));
            }
        }

        [Fact]
        public void RemotableObjectConfiguresStartsTestsAndStops()
        {
            using (var remotable = new SmsProxyRemotable())
            {
                // The wrapper's own events feed a queue of step names whose order is checked after
                // Start.
                var events = new ClientEventsWrapper();
                var seen = new BlockingCollection<string>();
                events.OnProxyStarted += text => seen.Add("started");
                events.OnServerConnected += text => seen.Add("server connected");
                events.OnMessageToPhone += sms => seen.Add("to phone " + sms.Recipient + ": " + sms.Text);
                events.OnProxyStopped += text => seen.Add("stopped");
                remotable.OnProxyStarted += events.ProxyStartedHandler;
                remotable.OnServerConnected += events.ServerConnectedHandler;
                remotable.OnMessageToPhone += events.MessageToPhoneHandler;
                remotable.OnProxyStopped += events.ProxyStoppedHandler;
                // a client gone away without unsubscribing: raising an event to it fails
                remotable.OnServerConnected += text => { throw new RemotingException("Connection refused"); };
                remotable.OnMessageToPhone += sms => { throw new RemotingException("Connection refused"); };
                remotable.OnMessageToServer += sms => { throw new RemotingException("Connection refused"); };
                modem.Receive("remotable-in", "+46701234567", "Hello once");

                // values, then the file that SaveConfiguration writes, then a configuration object
                remotable.LoadConfiguration("127.0.0.1", server.Port, "relay", "secret", "0000", 115200, modem.PortName, "modem stand-in", 115200, 5000);
                // The file this writes is read back with a separate object and must equal the
                // configuration the remotable holds, which relies on the configuration's equality.
                remotable.SaveConfiguration("127.0.0.1", server.Port, "relay", "secret", Port(), 115200, 5000, "0000");
                var saved = new SmsProxyConfiguration(configFile);
                Assert.True(saved.LoadConfiguration());
                Assert.Equal(saved, remotable.SmsProxyConfiguration);
                saved.UserName = "walker";
                // Loading an object replaces the held configuration; the parameterless load after
                // it rereads the file and brings back "relay".
                remotable.LoadConfiguration(saved);
                Assert.Equal("walker", remotable.SmsProxyConfiguration.UserName);
                Assert.True(remotable.LoadConfiguration());
                Assert.Equal("relay", remotable.SmsProxyConfiguration.UserName);

                remotable.Start("127.0.0.1", server.Port, "relay", "secret", Port(), 115200, 5000, "0000");
                Assert.True(remotable.IsRunning && remotable.IsPhoneConnected && remotable.IsServerConnected);
                Assert.Contains("OK", remotable.ExecuteATCommand("AT"));
                Assert.Equal("OK", server.Send("relay", "+46701112233", "Hello, relay", PollWait));
                string message;
                // The server connection is reported before the proxy start, and that order is
                // asserted.
                var expected = new[] { "server connected", "started", "to phone +46701112233: Hello, relay" };
                foreach (string step in expected)
                    Assert.True(seen.TryTake(out message, PollWait) && message == step, step);
                // the SMS the server took is deleted from the modem
                Assert.Equal("", StoreOnceEmptied(PollWait));

                Assert.True(remotable.TestServerConnection("127.0.0.1", server.Port, "relay", "secret"));
                // A server connection test leaves the relay stopped, so the next Start must bring
                // it up again.
                Assert.False(remotable.IsRunning);
                Assert.False(remotable.TestServerConnection("127.0.0.1", server.Port, "relay", "wrong"));
                Assert.True(remotable.TestPhoneConnection(Port(), 115200, 5000, "0000"));

                remotable.Start("127.0.0.1", server.Port, "relay", "secret", Port(), 115200, 5000, "0000");
                remotable.Stop();
                // Stop clears all three flags, not only IsRunning.
                Assert.False(remotable.IsRunning || remotable.IsPhoneConnected || remotable.IsServerConnected);
                Assert.Contains("stopped", seen.ToArray());
            }
            // disposing one object leaves the next one in the process working
            using (var next = new SmsProxyRemotable())
                Assert.False(next.IsRunning);
        }

        [Fact]
        public void PhoneTestOfAnotherModemLeavesTheRelaySending()
        {
            using (var other = new ModemStandInFixture())
            using (var relay = new SmsProxy())
            {
                other.Start();
                relay.Start("127.0.0.1", server.Port, "relay", "secret", Port(), 115200, 5000, "0000");
                Assert.True(Phone.TestPhoneConnection(new SerialConnection.SerialPortInfo { Name = other.PortName, MaxBaudRate = 115200 }, 115200, 5000));

                Assert.Equal("OK", server.Send("relay", "+46705550011", "After the test", PollWait));
                Assert.Single(SentTo("+46705550011"));
            }
        }

        [Fact]
        public void ConfigurationFileRoundTrip()
        {
            var config = new SmsProxyConfiguration(configFile);
            Assert.False(config.LoadConfiguration());
            // The password holds XML special characters, so the saved file must escape them for
            // the reload to compare equal.
            config.LoadConfiguration("server.example", 4100, "relay", "p<&>w", "1234", 9600, "/dev/ttyS0", "COM1 modem", 115200, 3000, 20000);
            config.SaveConfiguration();

            var read = new SmsProxyConfiguration(configFile);
            Assert.True(read.LoadConfiguration());
            Assert.Equal(config, read);
            Assert.Equal(9600, read.BaudRate);
            // After a truncated, non-numeric file, the load reports failure and the object keeps
            // the values it had.
            File.WriteAllText(configFile, "<SmsProxyConfiguration><ServerPort>not a number");
            Assert.False(read.LoadConfiguration());
            Assert.Equal(config, read);
        }

        /// <summary>
        /// € and the braces still count as GSM 7-bit, as do ü, ö and ß, while Cyrillic or CJK text
        /// forces UCS2.
        /// </summary>
        [Theory]
        [InlineData("Hello @ home, 10€ {ok}", Message.MessageEncodings.ENC7BIT)]
        [InlineData("Grüße aus Malmö", Message.MessageEncodings.ENC7BIT)]
        [InlineData("Привет, мир", Message.MessageEncodings.ENCUCS2)]
        [InlineData("ça va? 漢字", Message.MessageEncodings.ENCUCS2)]
        public void EncodingDetectorPrefersGsmAlphabet(string text, Message.MessageEncodings encoding)
        {
            Assert.Equal(encoding, new SMSEncodingDetector().GetOutgoingSMSMessageEncoding(text));
            // Twelve repetitions make a text long enough for several parts, and the detector must
            // choose the same encoding for it.
            Assert.Equal(encoding, new SMSEncodingDetector().GetOutgoingSMSMessageEncoding(string.Concat(Enumerable.Repeat(text, 12))));
        }
    }
}
