// Stand-in for the GSM modem that the SMS relay drives over a serial port (a device that cannot be
// had here). It speaks AT commands (GSM 07.05/07.07, V.250) on standard input and output and is
// run behind a pseudo-terminal:
//   socat PTY,link=$DIR/modem,raw,echo=0 EXEC:"mono ModemStandIn.exe $DIR [--pin NNNN]"
// It keeps a real SMS store (SIM memory "SM", kept in $DIR/store.txt), takes incoming messages from
// $DIR/inbox (NAME.txt: sender on the first line, then the text; NAME.pdu: an SMS-DELIVER PDU in
// hex with SMSC prefix) and appends each SMS sent through it to $DIR/sent.txt as one line
// "to=... enc=... part=n/m ref=... text=...". Written from the callers in Privitix.Sms.SmsLib.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using org.ajwcc.pduUtils.gsm3040;

namespace ModemStandIn
{
    public static class Program
    {
        private const int Capacity = 30;
        private const string Memory = "SM";

        private class Slot
        {
            public int Status; // 0 REC UNREAD, 1 REC READ
            public string Pdu;
        }

        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static readonly string[] TextStatus = { "REC UNREAD", "REC READ", "STO UNSENT", "STO SENT", "ALL" };

        private static string dir;
        private static string pin = "0000";
        private static bool verbose;
        private static Stream output;
        private static readonly SortedDictionary<int, Slot> store = new SortedDictionary<int, Slot>();
        private static readonly List<int> newIndications = new List<int>();

        // SIM state and the settings ATZ restores
        private static bool simReady;
        private static bool echo;
        private static int cmee;
        private static int cmgf;
        private static int creg;
        private static int[] cnmi;
        private static string smsc = "+491720000000";
        private static int messageReference;
        private static int concatReference;

        public static int Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--pin" && i + 1 < args.Length)
                    pin = args[++i];
                else if (args[i] == "--verbose")
                    verbose = true;
                else if (dir == null)
                    dir = args[i];
            }
            if (dir == null)
            {
                Console.Error.WriteLine("usage: ModemStandIn.exe DIR [--pin NNNN] [--verbose]");
                return 2;
            }
            Directory.CreateDirectory(Path.Combine(dir, "inbox"));
            LoadStore();
            Reset();

            Stream input = Console.OpenStandardInput();
            output = Console.OpenStandardOutput();
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (echo)
                    Write(((char)b).ToString());
                if (b == '\r')
                {
                    string command = line.ToString();
                    line.Length = 0;
                    string prompt = Execute(command);
                    if (prompt != null)
                        ReadMessageBody(input, prompt);
                }
                else if (b == 0x1B)
                    line.Length = 0; // escape cancels the line typed so far
                else if (b == 0x08)
                {
                    if (line.Length > 0)
                        line.Length--;
                }
                else if (b != '\n')
                    line.Append((char)b);
            }
            return 0;
        }

        private static void Reset()
        {
            echo = true;
            cmee = 0;
            cmgf = 0;
            creg = 0;
            cnmi = new int[] { 0, 0, 0, 0, 0 };
        }

        private static void Write(string s)
        {
            byte[] bytes = Latin1.GetBytes(s);
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }

        private static void Log(string s)
        {
            if (verbose)
                Console.Error.WriteLine(s.Replace("\r", "\\r").Replace("\n", "\\n"));
        }

        // ---------------------------------------------------------------- command line

        private class Reply
        {
            public readonly List<string> Lines = new List<string>();
            public string Final = "OK";
            public string Prompt; // set by AT+CMGS: the kind of body to read after "> "
            public bool StopLine;  // ATZ ignores the rest of the line
        }

        /// <summary>Runs one command line; returns the prompt kind when AT+CMGS waits for a message body.</summary>
        private static string Execute(string commandLine)
        {
            int at = commandLine.ToUpperInvariant().IndexOf("AT");
            if (at < 0)
                return null; // no command on this line (line noise, "+++")
            Log("<< " + commandLine);
            // Inbox files are only taken in when a command line arrives, and their +CMTI
            // indications are sent ahead of that line's reply. A GSM modem sends +CMTI unsolicited
            // as soon as the message is stored.
            PollInbox();

            string rest = commandLine.Substring(at + 2);
            Reply reply = new Reply();
            StringBuilder text = new StringBuilder();
            foreach (int index in newIndications)
                text.Append("\r\n+CMTI: \"" + Memory + "\"," + index + "\r\n");
            newIndications.Clear();

            int pos = 0;
            while (pos < rest.Length && reply.Final == "OK" && reply.Prompt == null && !reply.StopLine)
            {
                char c = rest[pos];
                if (c == ' ' || c == ';')
                {
                    pos++;
                    continue;
                }
                if (c == '+')
                {
                    int end = pos + 1;
                    bool quoted = false;
                    while (end < rest.Length && (quoted || rest[end] != ';'))
                    {
                        if (rest[end] == '"')
                            quoted = !quoted;
                        end++;
                    }
                    Extended(rest.Substring(pos + 1, end - pos - 1), reply);
                    pos = end;
                }
                else
                {
                    // basic command: a letter (or &letter) and an optional number
                    int end = pos + 1;
                    if (c == '&' && end < rest.Length)
                        end++;
                    int numberStart = end;
                    while (end < rest.Length && char.IsDigit(rest[end]))
                        end++;
                    int value = end > numberStart ? int.Parse(rest.Substring(numberStart, end - numberStart)) : 0;
                    Basic(rest.Substring(pos, numberStart - pos).ToUpperInvariant(), value, reply);
                    pos = end;
                }
            }

            foreach (string l in reply.Lines)
                text.Append("\r\n" + l + "\r\n");
            if (reply.Prompt != null)
                text.Append("\r\n> ");
            else
                text.Append("\r\n" + reply.Final + "\r\n");
            Log(">> " + text);
            Write(text.ToString());
            return reply.Prompt;
        }

        private static void Basic(string name, int value, Reply reply)
        {
            switch (name)
            {
                case "Z":
                case "&F":
                    Reset();
                    reply.StopLine = name == "Z";
                    break;
                case "E":
                    if (value > 1) reply.Final = "ERROR"; else echo = value == 1;
                    break;
                // Only V1 is accepted here; a GSM modem also takes ATV0 and then sends numeric
                // result codes.
                case "V":
                    if (value != 1) reply.Final = "ERROR";
                    break;
                // Only Q0 is accepted here; a GSM modem also takes ATQ1 and then stops sending
                // result codes.
                case "Q":
                    if (value != 0) reply.Final = "ERROR";
                    break;
                case "I":
                    reply.Lines.Add("Privitix GSM modem stand-in");
                    reply.Lines.Add("Revision 1.0");
                    break;
                case "H":
                    break;
                default:
                    reply.Final = "ERROR";
                    break;
            }
        }

        private static void Extended(string command, Reply reply)
        {
            // NAME, NAME?, NAME=?, NAME=args
            string name = command;
            string form = "";
            string args = "";
            int mark = command.IndexOfAny(new char[] { '=', '?' });
            if (mark >= 0)
            {
                name = command.Substring(0, mark);
                if (command.Substring(mark).StartsWith("=?"))
                    form = "=?";
                else if (command[mark] == '?')
                    form = "?";
                else
                {
                    form = "=";
                    args = command.Substring(mark + 1);
                }
            }
            name = name.ToUpperInvariant();
            string[] a = SplitArgs(args);

            switch (name)
            {
                case "CMEE":
                    Setting(form, a, reply, "+CMEE", "(0-2)", ref cmee, 2);
                    break;
                case "CMGF":
                    Setting(form, a, reply, "+CMGF", "(0-1)", ref cmgf, 1);
                    break;
                case "CREG":
                    // +CREG=1 or 2 is stored, but no unsolicited +CREG is ever sent, and the query
                    // reports status 1 whenever the SIM is unlocked. A GSM modem reports its
                    // actual registration and announces changes.
                    if (form == "?")
                        reply.Lines.Add("+CREG: " + creg + "," + (simReady ? 1 : 0));
                    else
                        Setting(form, a, reply, "+CREG", "(0-2)", ref creg, 2);
                    break;
                case "CPIN":
                    Cpin(form, a, reply);
                    break;
                case "CLIP":
                    if (form == "?") reply.Lines.Add("+CLIP: 0,2");
                    else if (form == "=?") reply.Lines.Add("+CLIP: (0-1)");
                    break;
                case "COPS":
                    if (form == "?") reply.Lines.Add(simReady ? "+COPS: 0,0,\"Stand-in\"" : "+COPS: 0");
                    else if (form == "=?") reply.Lines.Add("+COPS: (2,\"Stand-in\",\"Stand-in\",\"00101\"),,(0-4),(0-2)");
                    break;
                case "CSCS":
                    // A listed character set is accepted but not stored, so the query always
                    // answers IRA; a GSM modem reports the set last chosen.
                    if (form == "?") reply.Lines.Add("+CSCS: \"IRA\"");
                    else if (form == "=?") reply.Lines.Add("+CSCS: (\"GSM\",\"IRA\",\"8859-1\",\"UCS2\")");
                    else if (form == "=" && Array.IndexOf(new string[] { "GSM", "IRA", "8859-1", "UCS2" }, a[0]) < 0) reply.Final = CmeError(4);
                    break;
                case "CSCA":
                    if (form == "?") reply.Lines.Add("+CSCA: \"" + smsc + "\"," + PduUtils.getAddressTypeFor(smsc));
                    else if (form == "=") smsc = a[0];
                    break;
                case "CSMP":
                    // The set form is accepted and ignored, and the query gives fixed values; a
                    // GSM modem stores the text mode parameters it is given.
                    if (form == "?") reply.Lines.Add("+CSMP: 17,167,0,0");
                    break;
                case "CSMS":
                    if (form == "?") reply.Lines.Add("+CSMS: 0,1,1,1");
                    else if (form == "=?") reply.Lines.Add("+CSMS: (0)");
                    break;
                case "CNMI":
                    Cnmi(form, a, reply);
                    break;
                case "CPMS":
                    Cpms(form, a, reply);
                    break;
                case "CMGL":
                    Cmgl(form, a, reply);
                    break;
                case "CMGR":
                    Cmgr(form, a, reply);
                    break;
                case "CMGD":
                    Cmgd(form, a, reply);
                    break;
                case "CMGS":
                    Cmgs(form, a, reply);
                    break;
                case "CGMI":
                case "GMI":
                    reply.Lines.Add("Privitix");
                    break;
                case "CGMM":
                case "GMM":
                    reply.Lines.Add("GSM modem stand-in");
                    break;
                case "CGMR":
                case "GMR":
                    reply.Lines.Add("1.0");
                    break;
                case "CGSN":
                case "GSN":
                    reply.Lines.Add("490154203237518");
                    break;
                case "CIMI":
                    if (simReady) reply.Lines.Add("001010123456789");
                    else reply.Final = CmeError(11);
                    break;
                case "CNUM":
                    if (!simReady) reply.Final = CmeError(11);
                    break;
                case "CSQ":
                    if (form == "=?") reply.Lines.Add("+CSQ: (0-31,99),(0-7,99)");
                    else reply.Lines.Add("+CSQ: " + (simReady ? 20 : 99) + ",99");
                    break;
                case "CBC":
                    reply.Lines.Add("+CBC: 0,100");
                    break;
                case "CGATT":
                    if (form == "?") reply.Lines.Add("+CGATT: 0");
                    else if (form == "=?") reply.Lines.Add("+CGATT: (0-1)");
                    break;
                default:
                    reply.Final = "ERROR";
                    break;
            }
        }

        private static string[] SplitArgs(string args)
        {
            List<string> list = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            foreach (char c in args)
            {
                if (c == '"')
                    quoted = !quoted;
                else if (c == ',' && !quoted)
                {
                    list.Add(current.ToString().Trim());
                    current.Length = 0;
                }
                else
                    current.Append(c);
            }
            list.Add(current.ToString().Trim());
            return list.ToArray();
        }

        private static void Setting(string form, string[] a, Reply reply, string name, string range, ref int value, int max)
        {
            if (form == "?")
                reply.Lines.Add(name + ": " + value);
            else if (form == "=?")
                reply.Lines.Add(name + ": " + range);
            else if (form == "=")
            {
                int v;
                if (int.TryParse(a[0], out v) && v >= 0 && v <= max)
                    value = v;
                else
                    reply.Final = CmeError(4);
            }
            else
                reply.Final = "ERROR";
        }

        private static string CmeError(int code)
        {
            if (cmee == 0)
                return "ERROR";
            if (cmee == 1)
                return "+CME ERROR: " + code;
            switch (code)
            {
                case 3: return "+CME ERROR: operation not allowed";
                case 4: return "+CME ERROR: operation not supported";
                case 11: return "+CME ERROR: SIM PIN required";
                case 16: return "+CME ERROR: incorrect password";
                default: return "+CME ERROR: unknown";
            }
        }

        private static string CmsError(int code)
        {
            return "+CMS ERROR: " + code;
        }

        private static void Cpin(string form, string[] a, Reply reply)
        {
            if (form == "?")
                reply.Lines.Add(simReady ? "+CPIN: READY" : "+CPIN: SIM PIN");
            else if (form == "=" && a[0] == pin)
                simReady = true;
            else if (form == "=")
                reply.Final = CmeError(16);
            else if (form != "=?")
                reply.Final = "ERROR";
        }

        private static void Cnmi(string form, string[] a, Reply reply)
        {
            if (form == "?")
                reply.Lines.Add("+CNMI: " + string.Join(",", Array.ConvertAll(cnmi, v => v.ToString())));
            else if (form == "=?")
                reply.Lines.Add("+CNMI: (0-3),(0-3),(0,2),(0-2),(0,1)");
            else if (form == "=")
            {
                int[] max = { 3, 3, 2, 2, 1 };
                int[] values = (int[])cnmi.Clone();
                for (int i = 0; i < a.Length; i++)
                {
                    if (a[i].Length == 0)
                        continue;
                    int v;
                    if (i >= max.Length || !int.TryParse(a[i], out v) || v < 0 || v > max[i] || (i == 2 && v == 1))
                    {
                        reply.Final = CmsError(303);
                        return;
                    }
                    values[i] = v;
                }
                cnmi = values;
            }
        }

        // ---------------------------------------------------------------- SMS store

        private static bool SmsReady(Reply reply)
        {
            if (!simReady)
                reply.Final = CmsError(311);
            return simReady;
        }

        private static void Cpms(string form, string[] a, Reply reply)
        {
            if (form == "=?")
            {
                reply.Lines.Add("+CPMS: (\"SM\"),(\"SM\"),(\"SM\")");
                return;
            }
            if (!SmsReady(reply))
                return;
            string counts = store.Count + "," + Capacity;
            if (form == "?")
                reply.Lines.Add("+CPMS: \"SM\"," + counts + ",\"SM\"," + counts + ",\"SM\"," + counts);
            else if (form == "=")
            {
                foreach (string mem in a)
                    if (mem.Length > 0 && mem.ToUpperInvariant() != Memory)
                    {
                        reply.Final = CmsError(302);
                        return;
                    }
                reply.Lines.Add("+CPMS: " + counts + "," + counts + "," + counts);
            }
            else
                reply.Final = "ERROR";
        }

        private static void Cmgl(string form, string[] a, Reply reply)
        {
            if (form == "=?")
            {
                reply.Lines.Add(cmgf == 0 ? "+CMGL: (0-4)" : "+CMGL: (\"REC UNREAD\",\"REC READ\",\"STO UNSENT\",\"STO SENT\",\"ALL\")");
                return;
            }
            if (!SmsReady(reply))
                return;
            int stat = 0;
            if (form == "=")
            {
                stat = cmgf == 0 ? ParseInt(a[0]) : Array.IndexOf(TextStatus, a[0].ToUpperInvariant());
                if (stat < 0 || stat > 4)
                {
                    reply.Final = CmsError(cmgf == 0 ? 304 : 305);
                    return;
                }
            }
            bool changed = false;
            foreach (KeyValuePair<int, Slot> e in store)
            {
                if (stat != 4 && e.Value.Status != stat)
                    continue;
                if (cmgf == 0)
                {
                    reply.Lines.Add("+CMGL: " + e.Key + "," + e.Value.Status + ",," + TpduLength(e.Value.Pdu));
                    reply.Lines.Add(e.Value.Pdu);
                }
                else
                    AddTextMessage(reply, "+CMGL: " + e.Key + ",", e.Value);
                if (e.Value.Status == 0)
                {
                    e.Value.Status = 1;
                    changed = true;
                }
            }
            if (changed)
                SaveStore();
        }

        private static void Cmgr(string form, string[] a, Reply reply)
        {
            if (form == "=?")
                return;
            if (!SmsReady(reply))
                return;
            Slot slot;
            if (form != "=" || !store.TryGetValue(ParseInt(a[0]), out slot))
            {
                reply.Final = CmsError(321);
                return;
            }
            if (cmgf == 0)
            {
                reply.Lines.Add("+CMGR: " + slot.Status + ",," + TpduLength(slot.Pdu));
                reply.Lines.Add(slot.Pdu);
            }
            else
                AddTextMessage(reply, "+CMGR: ", slot);
            if (slot.Status == 0)
            {
                slot.Status = 1;
                SaveStore();
            }
        }

        private static void Cmgd(string form, string[] a, Reply reply)
        {
            if (form == "=?")
            {
                reply.Lines.Add("+CMGD: (" + string.Join(",", Array.ConvertAll(new List<int>(store.Keys).ToArray(), k => k.ToString())) + "),(0-4)");
                return;
            }
            if (!SmsReady(reply))
                return;
            int flag = a.Length > 1 ? ParseInt(a[1]) : 0;
            if (form != "=" || flag < 0 || flag > 4)
            {
                reply.Final = CmsError(302);
                return;
            }
            if (flag == 0)
            {
                if (!store.Remove(ParseInt(a[0])))
                {
                    reply.Final = CmsError(321);
                    return;
                }
            }
            else
            {
                // 1: all read, 2: read and sent, 3: read, sent and unsent, 4: all
                foreach (int index in new List<int>(store.Keys))
                    if (flag == 4 || store[index].Status == 1)
                        store.Remove(index);
            }
            SaveStore();
        }

        private static void AddTextMessage(Reply reply, string header, Slot slot)
        {
            Pdu pdu;
            try
            {
                pdu = new PduParser().parsePdu(slot.Pdu);
            }
            catch (Exception)
            {
                pdu = null;
            }
            if (!(pdu is SmsDeliveryPdu))
            {
                reply.Lines.Add(header + "\"" + TextStatus[slot.Status] + "\",\"\",,");
                reply.Lines.Add("");
                return;
            }
            reply.Lines.Add(header + "\"" + TextStatus[slot.Status] + "\",\"" + pdu.Address + "\",," + TextTimestamp(pdu.Timestamp));
            string body = pdu.Binary ? PduUtils.bytesToPdu(pdu.DataBytes) : pdu.DecodedText;
            reply.Lines.Add(body.Replace("\r\n", "\n").Replace("\n", "\r\n"));
        }

        private static string TextTimestamp(DateTime? time)
        {
            if (!time.HasValue)
                return "\"\"";
            DateTime t = time.Value;
            int quarters = (int)(TimeZoneInfo.Local.GetUtcOffset(t).TotalMinutes / 15);
            return "\"" + t.ToString("yy/MM/dd,HH:mm:ss", CultureInfo.InvariantCulture)
                + (quarters < 0 ? "-" : "+") + Math.Abs(quarters).ToString("00") + "\"";
        }

        private static int ParseInt(string s)
        {
            int v;
            return int.TryParse(s, out v) ? v : -1;
        }

        private static int TpduLength(string hex)
        {
            int smscOctets = Convert.ToInt32(hex.Substring(0, 2), 16);
            return hex.Length / 2 - 1 - smscOctets;
        }

        private static void LoadStore()
        {
            string file = Path.Combine(dir, "store.txt");
            if (!File.Exists(file))
                return;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split(' ');
                if (f.Length == 3)
                    store[int.Parse(f[0])] = new Slot { Status = int.Parse(f[1]), Pdu = f[2] };
            }
        }

        private static void SaveStore()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, Slot> e in store)
                sb.Append(e.Key + " " + e.Value.Status + " " + e.Value.Pdu + "\n");
            File.WriteAllText(Path.Combine(dir, "store.txt"), sb.ToString());
        }

        /// <summary>Moves new inbox files into the store (a locked SIM receives nothing).</summary>
        private static void PollInbox()
        {
            if (!simReady)
                return;
            string[] files = Directory.GetFiles(Path.Combine(dir, "inbox"));
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                List<string> pdus;
                try
                {
                    if (file.EndsWith(".pdu"))
                        pdus = new List<string> { File.ReadAllText(file).Trim().Replace(" ", "").ToUpperInvariant() };
                    else if (file.EndsWith(".txt"))
                        pdus = DeliverPdus(File.ReadAllText(file, Encoding.UTF8));
                    else
                        continue;
                }
                catch (IOException)
                {
                    continue; // still being written: next time
                }
                if (store.Count + pdus.Count > Capacity)
                {
                    Console.Error.WriteLine("ModemStandIn: SMS store full, " + Path.GetFileName(file) + " stays in the inbox");
                    continue;
                }
                foreach (string pdu in pdus)
                {
                    int index = 1;
                    while (store.ContainsKey(index))
                        index++;
                    // Only mt 1 gives an indication. With mt 2 or 3 a GSM modem routes such
                    // messages to the terminal with +CMT, but here they are stored without any
                    // indication.
                    store[index] = new Slot { Status = 0, Pdu = pdu };
                    // mode 1-3 forward indications; mt 1 announces a stored message with +CMTI
                    if (cnmi[0] != 0 && cnmi[1] == 1)
                        newIndications.Add(index);
                }
                File.Delete(file);
                SaveStore();
            }
        }

        /// <summary>SMS-DELIVER PDUs for a .txt inbox file: 7-bit when the text is all GSM alphabet, else UCS2.</summary>
        private static List<string> DeliverPdus(string content)
        {
            content = content.TrimStart('\uFEFF').Replace("\r\n", "\n");
            if (content.EndsWith("\n"))
                content = content.Substring(0, content.Length - 1);
            int newline = content.IndexOf('\n');
            string sender = (newline < 0 ? content : content.Substring(0, newline)).Trim();
            string text = newline < 0 ? "" : content.Substring(newline + 1);

            SmsDeliveryPdu pdu = PduFactory.newSmsDeliveryPdu();
            pdu.SmscAddress = smsc;
            pdu.Address = sender;
            pdu.DataCodingScheme = PduUtils.isGsm7bitText(text) ? PduUtils.DCS_ENCODING_7BIT : PduUtils.DCS_ENCODING_UCS2;
            pdu.DecodedText = text;
            pdu.Timestamp = DateTime.Now;
            concatReference = concatReference % 255 + 1;
            return new PduGenerator().generatePduList(pdu, concatReference);
        }

        // ---------------------------------------------------------------- sending

        private static void Cmgs(string form, string[] a, Reply reply)
        {
            if (form == "=?")
                return;
            if (!SmsReady(reply))
                return;
            if (form != "=" || a[0].Length == 0)
            {
                reply.Final = CmsError(cmgf == 0 ? 304 : 305);
                return;
            }
            if (cmgf == 0)
            {
                int length = ParseInt(a[0]);
                if (length < 1 || length > 164)
                {
                    reply.Final = CmsError(304);
                    return;
                }
                reply.Prompt = "PDU " + length;
            }
            else
                reply.Prompt = "TEXT " + a[0];
        }

        /// <summary>Reads the body after the "> " prompt up to Ctrl-Z (send) or ESC (cancel), then answers.</summary>
        private static void ReadMessageBody(Stream input, string prompt)
        {
            StringBuilder body = new StringBuilder();
            int b;
            while ((b = input.ReadByte()) >= 0 && b != 0x1A && b != 0x1B)
            {
                if (echo)
                    Write(((char)b).ToString());
                if (b == '\r' && prompt.StartsWith("TEXT"))
                    Write("\r\n> ");
                body.Append((char)b);
            }
            if (b < 0)
                return;
            string answer;
            if (b == 0x1B)
                answer = "OK";
            else if (prompt.StartsWith("PDU"))
                answer = SendPdu(body.ToString(), int.Parse(prompt.Substring(4)));
            else
                answer = SendText(prompt.Substring(5), body.ToString());
            Log("<< " + body + (b == 0x1A ? "^Z" : "ESC") + "\n>> " + answer);
            Write("\r\n" + answer.Replace("\n", "\r\n\r\n") + "\r\n");
        }

        private static string SendPdu(string body, int length)
        {
            string hex = body.Replace("\r", "").Replace("\n", "").Replace(" ", "");
            SmsSubmitPdu pdu;
            try
            {
                int smscOctets = Convert.ToInt32(hex.Substring(0, 2), 16);
                if (hex.Length % 2 != 0 || hex.Length / 2 - 1 - smscOctets != length)
                    return CmsError(304);
                pdu = new PduParser().parsePdu(hex) as SmsSubmitPdu;
            }
            catch (Exception)
            {
                pdu = null;
            }
            if (pdu == null)
                return CmsError(304);
            return Sent(pdu);
        }

        private static string SendText(string number, string body)
        {
            string text = body.Replace("\r\n", "\n").Replace('\r', '\n');
            SmsSubmitPdu pdu = PduFactory.newSmsSubmitPdu();
            pdu.Address = number;
            pdu.DataCodingScheme = PduUtils.isGsm7bitText(text) ? PduUtils.DCS_ENCODING_7BIT : PduUtils.DCS_ENCODING_UCS2;
            pdu.DecodedText = text;
            concatReference = concatReference % 255 + 1;
            string answer = null;
            foreach (string hex in new PduGenerator().generatePduList(pdu, concatReference))
                answer = Sent((SmsSubmitPdu)new PduParser().parsePdu(hex));
            return answer;
        }

        /// <summary>Records a sent part in sent.txt and gives the +CMGS answer with its message reference.</summary>
        private static string Sent(SmsSubmitPdu pdu)
        {
            string enc = pdu.DcsEncoding == PduUtils.DCS_ENCODING_8BIT ? "8bit" : pdu.DcsEncoding == PduUtils.DCS_ENCODING_UCS2 ? "ucs2" : "7bit";
            string text = pdu.Binary ? PduUtils.bytesToPdu(pdu.DataBytes) : pdu.DecodedText.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\\n");
            string line = "to=" + pdu.Address + " enc=" + enc
                + " part=" + (pdu.IsConcatMessage ? pdu.MpSeqNo + "/" + pdu.MpMaxNo : "1/1")
                + " ref=" + pdu.MpRefNo + " text=" + text + "\n";
            File.AppendAllText(Path.Combine(dir, "sent.txt"), line, new UTF8Encoding(false));
            messageReference = (messageReference + 1) % 256;
            return "+CMGS: " + messageReference + "\nOK";
        }
    }
}
