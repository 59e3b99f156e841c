/*
 * Checks the sentence layer. Parser turns a byte stream into checksummed Sentence objects; typed
 * classes such as RMC, FRPOS, FRSES, FRERR and FRWDT convert to and from sentences; and CmdParser
 * groups sentences into commands. The Wire helpers build wire text through ToSentence and
 * ToByteArray, and Parse feeds it back in a single write and then drains NextSentence until it
 * returns null. Recorder mimics a socket reader: it feeds pieces of a given size, passes each
 * finished sentence to CmdParser, and collects what CmdParser's events report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Privitix.Geo;
using Privitix.Nmea;
using Privitix.Nmea.Command;
using Xunit;

namespace Privitix.Tests
{
    public class NmeaTests
    {
        static string Wire(params NmeaBase[] sentences)
        {
            return Wire(sentences.Select(s => s.ToSentence()));
        }

        static string Wire(IEnumerable<Sentence> sentences)
        {
            return string.Concat(sentences.Select(s => Encoding.UTF8.GetString(s.ToByteArray())));
        }

        static List<Sentence> Parse(Parser parser, string wire)
        {
            byte[] data = Encoding.UTF8.GetBytes(wire);
            parser.Write(data, 0, data.Length);
            var list = new List<Sentence>();
            Sentence s;
            // NextSentence returns null once no complete sentence is buffered; a partial sentence
            // stays buffered for the next write.
            while ((s = parser.NextSentence()) != null)
                list.Add(s);
            return list;
        }

        [Theory]
        [InlineData("$FRSES,S1*1F\r\n", true)]
        [InlineData("$FRSES,S1*1E\r\n", false)]   // wrong checksum
        [InlineData("$FRSES,S2*1F\r\n", false)]   // field changed on the way
        [InlineData("$FRSES,S1\r\n", false)]      // no checksum
        [InlineData("$FRSES,S1*1G\r\n", false)]   // checksum not hex
        public void ParserKeepsOnlySentencesWithTheirChecksum(string line, bool kept)
        {
            // The FRWDT sentence appended to each line shows that the parser recovers from a
            // rejected line and still finds the sentence that follows.
            var sentences = Parse(new Parser(), line + Wire(new FRWDT("NMEA")));

            Assert.Equal(kept ? new[] { "FRSES", "FRWDT" } : new[] { "FRWDT" }, sentences.Select(s => s.Name).ToArray());
            if (kept)
                Assert.Equal("S1", new FRSES(sentences[0]).Session);
        }

        [Fact]
        public void ParserJoinsASentenceSplitOverWrites()
        {
            var parser = new Parser();
            string wire = "noise" + Wire(new FRERR("E1", "bad login")) + "$FRSES,tru" + Wire(new FRSES("S9"));
            var found = new List<Sentence>();
            // Writing one character at a time forces every sentence to be assembled across many
            // writes; text before the first '$' is skipped.
            foreach (char c in wire)
                found.AddRange(Parse(parser, c.ToString()));

            // the cut "$FRSES,tru" is dropped when the next '$' starts again
            Assert.Equal(2, found.Count);
            var err = new FRERR(found[0]);
            Assert.Equal("E1", err.Code);
            Assert.Equal("bad login", err.Message);
            Assert.Equal("S9", new FRSES(found[1]).Session);
        }

        [Theory]
        [InlineData("a,b*c$d!e\\f~g")]
        [InlineData("line 1\r\nline 2\ttab")]
        [InlineData("^2C is not a comma, ^ alone")]
        [InlineData("Привет, мир! 你好 😀 Ünïcödé")]
        [InlineData("")]
        public void EscapedFieldsComeBackUnchanged(string text)
        {
            // The fields are the text, "x" and null; the null comes back as an empty string.
            var sentence = new Sentence("FRVAL", text, "x", null);
            string wire = Encoding.UTF8.GetString(sentence.ToByteArray());

            // one '$', one '*', CR LF only at the end: the line stays one sentence
            Assert.Equal(1, wire.Count(c => c == '$'));
            Assert.Equal(1, wire.Count(c => c == '*'));
            Assert.Equal(wire.Length - 2, wire.IndexOfAny(new[] { '\r', '\n' }));
            // A name plus three fields gives four parts, so no comma from inside the text reaches
            // the wire unescaped.
            Assert.Equal(4, wire.Split(',').Length);

            var read = Parse(new Parser(), wire).Single();
            Assert.Equal("FRVAL", read.Name);
            Assert.Equal(new[] { text, "x", "" }, read.Fields);
        }

        [Fact]
        public void RmcReadsAStandardGpsSentence()
        {
            var sentence = Parse(new Parser(), "$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A\r\n").Single();
            Assert.True(RMC.IsRMC(sentence));

            var rmc = new RMC(sentence);
            // 4807.038 N is 48 degrees plus 7.038 minutes: 48 + 7.038 / 60 = 48.1173. Likewise
            // 01131.000 E gives 11 + 31 / 60 = 11.516667.
            Assert.Equal(48.1173, rmc.Position.Latitude, 6);
            Assert.Equal(11.516667, rmc.Position.Longitude, 6);
            // The speed field is in knots, so it is read back with SpeedUnits.Knots.
            Assert.Equal(22.4, rmc.Velocity.GroundSpeedWithUnit(SpeedUnits.Knots), 6);
            Assert.Equal(84.4, rmc.Velocity.Heading, 6);
            // The time-of-day field 123519 and the day-month-year field combine into a single UTC
            // time.
            Assert.Equal(new DateTime(1994, 3, 23, 12, 35, 19, DateTimeKind.Utc), rmc.UTC);
        }

        /// <summary>
        /// The second row lies south and west, which checks that negative coordinates keep their
        /// sign through both sentence types.
        /// </summary>
        [Theory]
        [InlineData(52.370216, 4.895168)]
        [InlineData(-33.868820, -151.209296)]
        public void RmcAndFrposCarryATrackPointBothWays(double latitude, double longitude)
        {
            var utc = new DateTime(2026, 12, 14, 9, 5, 7, 250, DateTimeKind.Utc);
            var tp = new TrackPoint(new Position(longitude, latitude, 0), new Velocity(12.5, 271.5), utc);

            // The username contains a comma, which has to pass through the field escaping.
            var wire = Parse(new Parser(), Wire(new RMC(tp), new FRPOS("anna,b", tp)));
            Assert.StartsWith("GP", wire[0].Name);
            var rmc = new RMC(wire[0]);
            var frpos = new FRPOS(wire[1]);
            Assert.Equal("anna,b", frpos.Username);

            foreach (var read in new[] { new TrackPoint(rmc.Position, rmc.Velocity, rmc.UTC), new TrackPoint(frpos.Position, frpos.Velocity, frpos.UTC) })
            {
                Assert.Equal(latitude, read.Position.Latitude, 7);
                Assert.Equal(longitude, read.Position.Longitude, 7);
                // Positions match to seven decimals, and speed and heading to two; the 250
                // milliseconds of the time survive as well.
                Assert.Equal(12.5, read.Velocity.GroundSpeed, 2);
                Assert.Equal(271.5, read.Velocity.Heading, 2);
                Assert.Equal(utc, read.UTC);
            }
        }

        class Recorder
        {
            /// <summary>
            /// Commands and Errors collect what CmdParser raises through GenericCmdFound and
            /// ErrorFound.
            /// </summary>
            public readonly List<GenericCmd> Commands = new List<GenericCmd>();
            public readonly List<FRERR> Errors = new List<FRERR>();
            public readonly CmdParser CmdParser = new CmdParser();
            readonly Parser m_parser = new Parser();

            public Recorder()
            {
                CmdParser.GenericCmdFound += (p, c) => Commands.Add(c);
                CmdParser.ErrorFound += (p, e) => Errors.Add(e);
            }

            // feeds the wire text in pieces of the given size, as reads from a socket
            public void Receive(string wire, int pieceSize)
            {
                byte[] data = Encoding.UTF8.GetBytes(wire);
                for (int i = 0; i < data.Length; i += pieceSize)
                {
                    // The parser is drained after every write, as a reader would do before its
                    // next socket read, so each sentence reaches CmdParser as soon as it is
                    // complete.
                    m_parser.Write(data, i, Math.Min(pieceSize, data.Length - i));
                    Sentence s;
                    while ((s = m_parser.NextSentence()) != null)
                        CmdParser.WriteSentence(s);
                }
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(7)]
        [InlineData(4096)]
        public void MessageCommandIsAssembledFromSplitReads(int pieceSize)
        {
            var date = new DateTime(2026, 12, 14, 8, 30, 5);
            // The message holds separators, CR LF and non-Latin text, which tests escaping inside
            // command arguments.
            var sent = new ProxyMessageCmdBuilder("+46701234567", "Hej, *$ på dig\r\nрад 😀", date);
            var rec = new Recorder();
            // a command cut short is replaced by the next header without being reported
            rec.Receive(Wire(new FRCMD(ProxyMessageCmdBuilder.COMMAND_NAME, 3)) + Wire(sent.ToCommand().ToSentences()), pieceSize);

            var cmd = rec.Commands.Single();
            Assert.True(ProxyMessageCmdBuilder.IsProxyMessageCmd(cmd));
            Assert.Equal(3, cmd.Arguments.Length);
            var read = new ProxyMessageCmdBuilder(cmd);
            Assert.Equal(sent.ClientAddress, read.ClientAddress);
            Assert.Equal(sent.Message, read.Message);
            Assert.Equal(date, read.Date);
            // A builder made without a date gives a null Date after the round trip.
            Assert.Null(new ProxyMessageCmdBuilder(new ProxyMessageCmdBuilder("1", "x").ToCommand()).Date);
            Assert.Empty(rec.Errors);
        }

        [Fact]
        public void FrerrOutsideACommandIsAnErrorReply()
        {
            var rec = new Recorder();
            rec.Receive(Wire(new FRERR("DENIED", "no, thanks")) + Wire(new GenericCmd("PROXYMESSAGE", true).ToSentences()), 5);

            // An FRERR arriving while no command is open is reported through ErrorFound.
            var err = rec.Errors.Single();
            Assert.Equal("DENIED", err.Code);
            Assert.Equal("no, thanks", err.Message);
            // an empty return completes on its header
            Assert.True(rec.Commands.Single().IsReturn);
            Assert.Null(rec.Commands.Single().Error);
        }

        [Fact]
        public void FrerrInsideACommandFailsThatCommand()
        {
            var ret = new GenericCmd("PROXYMESSAGE", true);
            ret.AddArgument(new FRERR("MODEM", "send failed"));
            var rec = new Recorder();
            rec.Receive(Wire(ret.ToSentences()), 3);

            // An FRERR sent as an argument of the return becomes that command's Error, and
            // ErrorFound is not raised.
            Assert.Empty(rec.Errors);
            var cmd = rec.Commands.Single();
            Assert.True(cmd.IsReturn);
            Assert.Equal("MODEM", cmd.Error.Code);
            Assert.Equal("send failed", cmd.Error.Message);
        }

        [Fact]
        public void MessageCommandWithoutTextIsRefused()
        {
            var cmd = new GenericCmd(ProxyMessageCmdBuilder.COMMAND_NAME, false);
            cmd.AddValue(Privitix.Text.TemplateVariable.Create(ProxyMessageCmdBuilder.KEY_CLIENT_ADDRESS, "123"));
            // Building from a command that has a client address but no message throws
            // FormatException.
            Assert.Throws<FormatException>(() => new ProxyMessageCmdBuilder(cmd));
        }
    }
}
