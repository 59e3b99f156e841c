using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using Privitix.Sms.SmsLib;
using WelmeRel.SmsProxy;
using Xunit;

namespace Privitix.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which keeps ATIO's static state and the
    /// shared modem to one test at a time.
    /// </summary>
    [Collection("Modem")]
    public class SmsLibTests
    {
        private readonly ModemStandInFixture m_modem;

        public SmsLibTests(ModemStandInFixture modem)
        {
            m_modem = modem;
            // xUnit makes a new instance for each test, so this clears any connection a previous
            // test left in ATIO.
            ATIO.Disconnect();
            // TextModeSendTakesTheReferenceFromTheReply switches to TEXT mode; resetting here
            // keeps that from reaching later tests.
            Settings.PROTOCOL_MODE = Settings.Protocols.PDU;
        }

        // ---- jobs against the modem stand-in ----

        private SerialPort Connected()
        {
            SerialPort port = m_modem.Open();
            // Connect must run before any job, since it sets up the modem and fills
            // ATIO.StorageLocations.
            ATIO.Connect(port.BaseStream);
            return port;
        }

        [Fact]
        public void ConnectEntersPinRegistersAndSetsIndicationsAndPduMode()
        {
            using (SerialPort port = Connected())
            {
                Stream s = port.BaseStream;
                Assert.Contains("READY", ATIO.SendATCommand(s, "AT+CPIN?"));
                Assert.Contains("+CMGF: 0", ATIO.SendATCommand(s, "AT+CMGF?"));
                Assert.Contains("+CNMI: 2,1", ATIO.SendATCommand(s, "AT+CNMI?"));
                Assert.Contains("SM", ATIO.StorageLocations);
            }
        }

        [Fact]
        public void ReadsEveryKindOfMessageAndDeletesThem()
        {
            using (SerialPort port = Connected())
            {
                Stream s = port.BaseStream;
                string longText = string.Concat(Enumerable.Range(1, 40).Select(i => "word" + i + " "));
                m_modem.Receive("a", "+31611111111", "Hello @ home");
                m_modem.Receive("b", "+31622222222", "Привет, мир");
                m_modem.Receive("c", "+31633333333", longText);
                m_modem.Receive("d", null, Deliver("04", "", "C0FFEE"));
                m_modem.Receive("e", null, StatusReport);
                // Too short to be a valid message, so it must come back as an UnknownMessage
                // holding the raw PDU.
                m_modem.Receive("f", null, "0004FF");

                List<InboundMessage> read = ATIO.ReadMessages(s, InboundMessage.MessageClasses.ALL);

                Assert.Equal(6, read.Count);
                Assert.Equal("+31611111111", read.Single(m => m.Text == "Hello @ home").Originator);
                Assert.Equal(Message.MessageEncodings.ENCUCS2, read.Single(m => m.Text == "Привет, мир").Encoding);
                InboundMessage joined = read.Single(m => m.Text == longText);
                // A joined message has no single index: MemIndex is -1, and getMpMemIndex lists
                // both part indices separated by a comma.
                Assert.Equal(-1, joined.MemIndex);
                Assert.Equal(2, joined.getMpMemIndex().Split(',').Length);
                Assert.Equal("C0FFEE", read.OfType<InboundBinaryMessage>().Single().DecodedText);
                var report = read.OfType<StatusReportMessage>().Single();
                Assert.Equal(StatusReportMessage.DeliveryStatuses.DELIVERED, report.Status);
                Assert.Equal("42", report.RefNo);
                Assert.Equal("0004FF", read.OfType<UnknownMessage>().Single().PDU);

                foreach (InboundMessage m in read)
                    Assert.True(ATIO.DeleteMessage(s, m));
                Assert.Empty(ATIO.ReadMessages(s, InboundMessage.MessageClasses.ALL));
            }
        }

        [Fact]
        public void SendsShortLongAndUcs2Texts()
        {
            using (SerialPort port = Connected())
            {
                // 150 + 5 + 50 gives 205 characters, which needs two 7-bit parts, so four lines
                // are sent for three messages.
                string longText = new string('x', 150) + " and " + new string('y', 50);
                var messages = new[] {
                    new OutboundMessage("+31644444444", "Short text"),
                    new OutboundMessage("+31655555555", longText),
                    new OutboundMessage("+31666666666", "Grüße, Привет") { Encoding = Message.MessageEncodings.ENCUCS2 }
                };
                int before = m_modem.Sent().Length;

                foreach (OutboundMessage m in messages)
                {
                    Assert.True(ATIO.SendMessage(port.BaseStream, m));
                    Assert.Equal(OutboundMessage.MessageStatuses.SENT, m.MessageStatus);
                }

                string[] sent = m_modem.Sent().Skip(before).ToArray();
                Assert.Equal(4, sent.Length);
                Assert.Matches("^to=\\+31644444444 enc=7bit part=1/1 ref=\\d+ text=Short text$", sent[0]);
                // Both parts of the long text must carry the same reference, which is read from
                // the first part.
                string longRef = Regex.Match(sent[1], "ref=(\\d+)").Groups[1].Value;
                Assert.StartsWith("to=+31655555555 enc=7bit part=1/2 ref=" + longRef + " text=xxx", sent[1]);
                Assert.StartsWith("to=+31655555555 enc=7bit part=2/2 ref=" + longRef + " text=", sent[2]);
                Assert.Equal(longText, sent[1].Substring(sent[1].IndexOf("text=") + 5) + sent[2].Substring(sent[2].IndexOf("text=") + 5));
                Assert.Matches("^to=\\+31666666666 enc=ucs2 part=1/1 ref=\\d+ text=Grüße, Привет$", sent[3]);
            }
        }

        [Fact]
        public void ModemErrorGivesCodeAndText()
        {
            using (SerialPort port = Connected())
            {
                ATIO.SendATCommand(port.BaseStream, "AT+CMGR=9999");

                // 6321 is 6000 plus CMS error 321; CME errors use 5000 plus the code, as the
                // theory below shows.
                Assert.Equal(6321, ATIO.LastError);
                Assert.Equal("CMS Error: 321 - invalid memory index", ATIO.GetErrorText(ATIO.LastError));
            }
        }

        [Fact]
        public void ModemInfoIsReadAndDumped()
        {
            using (SerialPort port = Connected())
            {
                ModemInfo info = ModemInfo.GetModemInfo(port.BaseStream);
                ModemInfo.DumpModemInformation(port.BaseStream);

                // The manufacturer must be the value alone, without the trailing result code.
                Assert.DoesNotContain("OK", info.Manufacturer);
                Assert.NotEqual("N/A", info.Manufacturer);
                Assert.NotEqual("N/A", info.Model);
                Assert.InRange(info.SignalLevel, 0, 100);
                Assert.Equal("490154203237518", info.SerialNumber);
            }
        }

        [Fact]
        public void WrongSimPinFailsThePhoneTest()
        {
            using (var locked = new ModemStandInFixture { Options = "--pin 2468" })
            {
                locked.Start();
                // the library's SIM PIN is the default 0000
                var port = new SerialConnection.SerialPortInfo { Name = locked.PortName, MaxBaudRate = 115200 };

                Assert.False(Phone.TestPhoneConnection(port, 115200, 5000));
            }
        }

        [Fact]
        public void UnknownSignalIsMinusOne()
        {
            using (var locked = new ModemStandInFixture { Options = "--pin 2468" })
            using (SerialPort port = locked.Open())
                Assert.Equal(-1, ModemInfo.GetModemInfo(port.BaseStream).SignalLevel);
        }

        [Fact]
        public void LongMessagesFromTwoPhonesWithOneReferenceAreBothRead()
        {
            using (SerialPort port = Connected())
            {
                foreach (string part in new[] { "1", "2" })
                {
                    // Both parts use reference 7A of 2. The second copy changes the sender block,
                    // so two phones send long messages with the same reference.
                    string pdu = Deliver("00", "0500037A020" + part, "part" + part);
                    m_modem.Receive("a" + part, null, pdu);
                    m_modem.Receive("b" + part, null, pdu.Replace("0B911316325476F8", "0B7852931CDD3800"));
                }

                List<InboundMessage> read = ATIO.ReadMessages(port.BaseStream, InboundMessage.MessageClasses.ALL);
                read.ForEach(m => ATIO.DeleteMessage(port.BaseStream, m));

                // Each phone's parts are joined with its own parts only, which gives two complete
                // texts.
                Assert.Equal(new[] { "+31612345678 part1part2", "+31612345679 part1part2" }, read.Select(m => m.Originator + " " + m.Text).OrderBy(t => t));
            }
        }

        [Fact]
        public void MessageReadByIndexCarriesThatIndex()
        {
            using (SerialPort port = Connected())
            {
                Stream s = port.BaseStream;
                m_modem.Receive("a", "+31611111111", "first");
                m_modem.Receive("b", "+31622222222", "second");

                // Reads index 2 directly; deleting it must leave only the message at index 1.
                InboundMessage second = ATIO.GetMessageByIndex(s, "SM", 2);
                Assert.True(ATIO.DeleteMessage(s, second));
                InboundMessage first = ATIO.ReadMessages(s, InboundMessage.MessageClasses.ALL).Single();
                ATIO.DeleteMessage(s, first);

                Assert.Equal(2, second.MemIndex);
                Assert.Equal("first", first.Text);
            }
        }

        [Fact]
        public void MessageReadAsPduIsTheStoredMessage()
        {
            using (SerialPort port = Connected())
            {
                m_modem.Receive("a", "+31611111111", "stored");

                InboundMessage read = ATIO.ReadMessagePDU(port.BaseStream, "SM", 1, true);
                ATIO.DeleteMessage(port.BaseStream, read);

                Assert.Equal("+31611111111 stored", read.Originator + " " + read.Text);
            }
        }

        [Fact]
        public void MessageIndicesAreOfAllMessagesAndKeepTheProtocolMode()
        {
            using (SerialPort port = Connected())
            {
                Stream s = port.BaseStream;
                m_modem.Receive("a", "+31611111111", "read before");
                // The first message is read here, so the indices below must include read as well
                // as unread messages.
                ATIO.ReadMessages(s, InboundMessage.MessageClasses.ALL);
                m_modem.Receive("b", "+31622222222", "unread");

                int[] indices = ATIO.GetMessageIndices(s);
                // Reading still works after GetMessageIndices, which shows the protocol mode is
                // unchanged.
                List<InboundMessage> read = ATIO.ReadMessages(s, InboundMessage.MessageClasses.ALL);
                read.ForEach(m => ATIO.DeleteMessage(s, m));

                Assert.Equal(new[] { 1, 2 }, indices);
                Assert.Equal(2, read.Count);
            }
        }

        [Fact]
        public void SwitchToCmdModeWaitsTheConfiguredMilliseconds()
        {
            using (SerialPort port = Connected())
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                ATIO.SwitchToCmdMode(port.BaseStream);

                // Allows up to one second over the configured wait for serial and scheduling
                // delay.
                Assert.InRange(watch.ElapsedMilliseconds, Settings.AT_WAIT_CMD, Settings.AT_WAIT_CMD + 1000);
            }
        }

        // ---- rules, with replies as input data ----

        [Theory]
        [InlineData("OK", 0, "OK")]
        [InlineData("+CME ERROR: 10", 5010, "CME Error: 10 - SIM not inserted")]
        [InlineData("+CMS ERROR: 500", 6500, "CMS Error: 500 - unknown error")]
        [InlineData("+CME ERROR: 999", 5999, "Error: unknown")]
        [InlineData("ERROR", 9000, "Error: Possibly no carrier or dialtone")]
        [InlineData("+CMTI: \"SM\",3\r\n\r\nRING\r\n\r\n+CMS ERROR: 321", 6321, "CMS Error: 321 - invalid memory index")]
        public void ResponseEndsAtResultCodeSkippingUnsolicitedLines(string reply, int error, string text)
        {
            // The same reply answers every command, so the test sees how SendATCommand cuts it.
            var modem = new ScriptedModem(cmd => reply);

            string response = ATIO.SendATCommand(modem, "AT+CMGR=3");

            // Only the last line, the result code, is kept. For the last row the unsolicited +CMTI
            // and RING lines are skipped and the result is "+CMS ERROR: 321\n".
            Assert.Equal(reply.Substring(reply.LastIndexOf('\n') + 1) + "\n", response);
            Assert.Equal(error, ATIO.LastError);
            Assert.Equal(text, ATIO.GetErrorText(ATIO.LastError));
        }

        [Theory]
        [InlineData("+CNMI: (0-3),(0-3),(0-3),(0-2),(0,1)", "AT+CNMI=2,1,0,2,0")]
        [InlineData("+CNMI: (0,1),(0,2-3),(0,2),(0,1),(1)", "AT+CNMI=1,0,0,0,1")]
        [InlineData("+CNMI: (0),(1),(1,2)", "AT+CNMI=0,1")]
        [InlineData("+CNMI: (0-2),(2,3),(0),(0),(0)", null)]
        [InlineData("ERROR", null)]
        public void IndicationsArePickedFromWhatTheModemSupports(string supported, string command)
        {
            // Only the AT+CNMI=? query gets the supported ranges; every setting command gets OK,
            // and the ERROR row gets ERROR alone.
            var modem = new ScriptedModem(cmd => cmd != "AT+CNMI=?" ? "OK" : supported == "ERROR" ? supported : supported + "\r\n\r\nOK");

            bool set = ATIO.SetIndications(modem);

            Assert.Equal(command != null, set);
            // The last setting command sent must match the expected one, or be absent where
            // SetIndications returns false.
            Assert.Equal(command, modem.Commands.LastOrDefault(c => c.StartsWith("AT+CNMI=") && c != "AT+CNMI=?"));
        }

        [Theory]
        [InlineData("08", new[] { "Hello ", "wide ", "world" }, "Hello wide world")]
        [InlineData("00", new[] { "Price 5\x1b", "e each" }, "Price 5€ each")]
        [InlineData("04", new[] { "DEAD", "BEEF", "0102" }, "DEADBEEF0102")]
        public void PartsAreJoinedWhenAllAreReadAndDeletedThroughTheirIndices(string dcs, string[] parts, string joined)
        {
            // Part n is stored at index 10+n. The first read lists every part but the second, last
            // first; the message is complete only with the second read.
            int refNo = 0xE0 + dcs[1] - '0';
            // Each part's header is 050003 followed by the reference, the part count and the
            // 1-based part number, listed at index 11 plus its position.
            var stored = parts.Select((p, i) => "+CMGL: " + (11 + i) + ",1,,30\r\n" + Deliver(dcs, "050003" + refNo.ToString("X2") + parts.Length.ToString("X2") + (i + 1).ToString("X2"), p)).ToList();
            // Leaves out the second part and lists the rest last first, so the first read cannot
            // complete the message.
            string listing = string.Join("\r\n", stored.Where((p, i) => i != 1).Reverse());
            // Only the list command answers with the current listing; everything else, including
            // deletes, gets OK.
            var modem = new ScriptedModem(cmd => cmd == "AT+CMGL=4" ? listing + "\r\n\r\nOK" : "OK");
            // A single storage location means one listing command per read.
            ATIO.StorageLocations = new List<string> { "SM" };

            Assert.Empty(ATIO.ReadMessagesPDU(modem, InboundMessage.MessageClasses.ALL));
            // The second read lists only the missing part, so the library must have kept the
            // earlier parts to join them.
            listing = stored[1];
            InboundMessage message = ATIO.ReadMessagesPDU(modem, InboundMessage.MessageClasses.ALL).Single();
            ATIO.DeleteMessage(modem, message);

            Assert.Equal(joined, (message as InboundBinaryMessage)?.DecodedText ?? message.Text);
            Assert.Equal("+31612345678", message.Originator);
            Assert.Equal(-1, message.MemIndex);
            // Deleting the joined message sends one delete per stored part, in part order from
            // index 11.
            Assert.Equal(Enumerable.Range(11, parts.Length).Select(i => "AT+CMGD=" + i), modem.Commands.Where(c => c.StartsWith("AT+CMGD=")));
        }

        [Theory]
        [InlineData("00", "", "Hi", Message.MessageEncodings.ENC7BIT, Message.MessageClasses.MSGCLASS_NONE, -1, -1)]
        [InlineData("18", "", "Hi", Message.MessageEncodings.ENCUCS2, Message.MessageClasses.MSGCLASS_FLASH, -1, -1)]
        [InlineData("F5", "0605040B8423F0", "C0FFEE", Message.MessageEncodings.ENC8BIT, Message.MessageClasses.MSGCLASS_ME, 9200, 2948)]
        public void DeliverPduFieldsAreKeptThroughSerialization(string dcs, string udh, string content,
            Message.MessageEncodings encoding, Message.MessageClasses messageClass, int srcPort, int dstPort)
        {
            // The message is parsed from SM at index 4, then passed through BinaryFormatter, and
            // every field must survive.
            InboundMessage parsed = ATIO.ms_ParsePDUString(Deliver(dcs, udh, content), "SM", 4);

            var formatter = new BinaryFormatter();
            var buffer = new MemoryStream();
            formatter.Serialize(buffer, parsed);
            buffer.Position = 0;
            var message = (InboundMessage)formatter.Deserialize(buffer);

            Assert.Equal(content, (message as InboundBinaryMessage)?.DecodedText ?? message.Text);
            Assert.Equal(encoding, message.Encoding);
            Assert.Equal(messageClass, message.DCSMessageClass);
            Assert.Equal(srcPort, message.SrcPort);
            Assert.Equal(dstPort, message.DstPort);
            // The PDU time is UTC, so the message date is compared in local time.
            Assert.Equal(new DateTimeOffset(2012, 1, 13, 12, 34, 56, TimeSpan.Zero).LocalDateTime, message.Date);
            Assert.Equal(4, message.MemIndex);
        }

        [Fact]
        public void TextModeListingGivesMessagesAndStatusReports()
        {
            string listing =
                "+CMGL: 1,\"REC READ\",\"+31612345678\",,\"12/01/13,12:34:56+04\"\n" +
                "Hello there\n" +
                "+CMGL: 2,\"REC READ\",6,42,\"+31612345678\",\"12/01/13,12:34:56+04\",\"12/01/13,12:35:57+04\",0\n" +
                "OK\n";

            List<InboundMessage> read = ATIO.ms_ParseTEXTResponse(listing, "SM", 0);

            Assert.Equal(2, read.Count);
            Assert.Equal(new[] { 1, 2 }, read.Select(m => m.MemIndex));
            Assert.All(read, m => Assert.Equal("SM", m.MemLocation));
            Assert.Equal("+31612345678", read[0].Originator);
            Assert.Equal("Hello there", read[0].Text);
            // The text listing's time zone suffix is not applied: the date is the clock time as
            // written.
            Assert.Equal(new DateTime(2012, 1, 13, 12, 34, 56), read[0].Date);
            var report = Assert.IsType<StatusReportMessage>(read[1]);
            Assert.Equal("42", report.RefNo);
            Assert.Equal(new DateTime(2012, 1, 13, 12, 34, 56), report.Sent);
            Assert.Equal(new DateTime(2012, 1, 13, 12, 35, 57), report.Received);
        }

        [Fact]
        public void TextModeSendTakesTheReferenceFromTheReply()
        {
            Settings.PROTOCOL_MODE = Settings.Protocols.TEXT;
            // The command gets the "> " prompt, and the text, ended by Ctrl-Z, gets the reference
            // 37.
            var modem = new ScriptedModem(cmd => cmd == "Hi there" ? "+CMGS: 37\r\n\r\nOK" : "> ");
            var message = new OutboundMessage("+31612345678", "Hi there");

            Assert.True(ATIO.SendMessage(modem, message));
            Assert.Equal("37", message.RefNo);
            // Text mode sends exactly two commands: the recipient command and the text.
            Assert.Equal(new[] { "AT+CMGS=\"+31612345678\"", "Hi there" }, modem.Commands);
        }

        [Fact]
        public void SimLockedWithPukIsNotReady()
        {
            var modem = new ScriptedModem(cmd => "+CPIN: SIM PUK\r\n\r\nOK");

            // A SIM waiting for its PUK makes the wait throw instead of returning.
            Assert.Throws<Exception>(() => ATIO.WaitForSimStatus(modem));
        }

        [Fact]
        public void MultiPartMessageWithALostPartFails()
        {
            // The stand-in's port is only SerialIO's port here; the replies are scripted: every
            // try of the first part fails, a later part would be sent.
            int pdus = 0;
            // Commands get the prompt. The first OUTBOUND_RETRIES PDUs fail, which uses up every
            // try of part one; later PDUs would be accepted.
            var modem = new ScriptedModem(cmd => cmd.StartsWith("AT") ? "> " : ++pdus <= Settings.OUTBOUND_RETRIES ? "+CMS ERROR: 500" : "+CMGS: 5\r\n\r\nOK");
            var message = new OutboundMessage("+31612345678", new string('x', 200));

            using (m_modem.Open())
                Assert.False(ATIO.SendMessagePDU(modem, message));
            Assert.Equal(OutboundMessage.MessageStatuses.FAILED, message.MessageStatus);
        }

        [Fact]
        public void TextModeListingKeepsTheMessageAtIndexZero()
        {
            string listing = "+CMGL: 0,\"REC READ\",\"+31612345678\",,\"12/01/13,12:34:56+04\"\nAt zero\nOK\n";

            // Index 0 is a valid position and must not be dropped or read as missing.
            Assert.Equal("0 At zero", ATIO.ms_ParseTEXTResponse(listing, "SM", 0).Select(m => m.MemIndex + " " + m.Text).Single());
        }

        // ---- PDUs ----

        // SMS-STATUS-REPORT: reference 42 to +31612345678, delivered.
        private const string StatusReport = "0006" + "2A" + "0B911316325476F8" + "21103121436500" + "21103121536500" + "00";

        /// <summary>
        /// An SMS-DELIVER from +31612345678 sent 2012-01-13 12:34:56 UTC, without SMSC. The
        /// content is hex for 8-bit data (DCS x4), text for UCS2 (x8), else GSM 7-bit characters
        /// given as the characters of the same code ('\x1b' the escape).
        /// </summary>
        private static string Deliver(string dcs, string udh, string content, int udl = -1)
        {
            // Hex holds two characters per octet, so a 14-character header is 7 octets.
            int udhOctets = udh.Length / 2;
            string ud;
            // With an F first digit only bit 2 selects 8-bit; otherwise bits 2 and 3 select. "F5"
            // gives 0x04 (8-bit), "18" gives 0x08 (UCS2) and "00" gives 0 (7-bit).
            int encoding = Convert.ToInt32(dcs, 16) & ((dcs[0] == 'F') ? 0x04 : 0x0C);
            if (encoding == 0x04)
                ud = content;
            else if (encoding == 0x08)
                ud = string.Concat(content.Select(c => ((int)c).ToString("X4")));
            else
            {
                // septets after the header, packed from its next septet boundary
                int fill = (7 - udhOctets * 8 % 7) % 7;
                ud = Pack7(fill, content);
                // For 7-bit the length counts septets. With the 6-octet header it is (48 + 1) / 7
                // = 7 plus the characters, so "part1" gives 12.
                udl = (udhOctets * 8 + fill) / 7 + content.Length;
            }
            if (udl < 0)
                udl = udhOctets + ud.Length / 2;
            // Fields follow SMS-DELIVER order with no SMSC, a fixed sender and a fixed time. Only
            // the first octet changes, according to whether a header is present.
            return "00" + (udh.Length > 0 ? "44" : "04") + "0B911316325476F8" + "00" + dcs + "21103121436500" + udl.ToString("X2") + udh + ud;
        }

        private static string Pack7(int fill, string septets)
        {
            var hex = new StringBuilder();
            int bits = 0, count = fill;
            foreach (char c in septets)
            {
                // Each septet goes in above the bits not yet written; count starts at the fill so
                // the first septet lands after the padding.
                bits |= c << count;
                // Writes a byte whenever eight bits are ready. For "Hi" without fill, 0x48 | 0x69
                // << 7 gives 0x34C8: C8 is written here and 34 is written after the loop.
                for (count += 7; count >= 8; count -= 8, bits >>= 8)
                    hex.Append((bits & 0xFF).ToString("X2"));
            }
            // Remaining bits, fewer than eight, are written as a final byte padded with zeros.
            if (count > 0)
                hex.Append((bits & 0xFF).ToString("X2"));
            return hex.ToString();
        }
    }

    /// <summary>
    /// A modem for one test: each command (ended by CR or Ctrl-Z) is recorded and answered with
    /// CR LF, the reply and CR LF. Input that is waiting shows as a position short of the length,
    /// so SerialIO can clear it; reading past it times out as a serial port would.
    /// </summary>
    internal class ScriptedModem : Stream
    {
        private readonly Func<string, string> m_answer;
        private readonly StringBuilder m_command = new StringBuilder();
        private readonly List<byte> m_output = new List<byte>();
        /// <summary>
        /// How many reply bytes have been read; a value below the output length means input is
        /// waiting.
        /// </summary>
        private int m_read;

        /// <summary>
        /// Every command in the order received, without its CR or Ctrl-Z, so tests can check what
        /// was sent.
        /// </summary>
        public readonly List<string> Commands = new List<string>();

        public ScriptedModem(Func<string, string> answer)
        {
            m_answer = answer;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                // CR ends a command line and Ctrl-Z (26) ends a message body; every other byte is
                // part of the command.
                if (buffer[i] != '\r' && buffer[i] != 26)
                {
                    m_command.Append((char)buffer[i]);
                    continue;
                }
                Commands.Add(m_command.ToString());
                // The reply is framed with CR LF on both sides and encoded as ISO-8859-1 (28591),
                // one byte per character.
                m_output.AddRange(Encoding.GetEncoding(28591).GetBytes("\r\n" + m_answer(m_command.ToString()) + "\r\n"));
                m_command.Clear();
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // With nothing left to read it throws the way a serial read times out, instead of
            // returning 0.
            if (m_read == m_output.Count)
                throw new TimeoutException("The modem did not answer.");
            int n = Math.Min(count, m_output.Count - m_read);
            m_output.CopyTo(m_read, buffer, offset, n);
            m_read += n;
            return n;
        }

        public override bool CanRead { get { return true; } }
        /// <summary>
        /// Seeking is reported so that Length and Position can be read; moving the position is
        /// refused.
        /// </summary>
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { return m_output.Count; } }
        public override long Position { get { return m_read; } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
