using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Privitix.Sms.SmsLib;
using Xunit;

namespace Privitix.Tests
{
    /// <summary>
    /// The fixture of the "Modem" collection, whose tests share the static ATIO state and so run
    /// one at a time. On Start or Open it runs the modem stand-in behind a pseudo-terminal
    /// (socat) in a temporary folder. The stand-in answers at once, so ATIO's waits are cut
    /// short here.
    /// </summary>
    public class ModemStandInFixture : IDisposable
    {
        public string Dir { get; private set; }
        public string PortName { get { return Path.Combine(Dir, "modem"); } }
        public string SentFile { get { return Path.Combine(Dir, "sent.txt"); } }
        /// <summary>Options for the stand-in, such as "--pin 2468"; set before Start.</summary>
        public string Options { get; set; }

        private Process m_socat;

        public ModemStandInFixture()
        {
            Settings.SERIAL_CLEAR_WAIT = 100;
            Settings.AT_WAIT = 20;
            Settings.AT_WAIT_CGMS = 20;
            Settings.AT_WAIT_NETWORK = 20;
            Settings.AT_WAIT_SIMPIN = 20;
            Settings.AT_WAIT_CNMI = 20;
            Settings.OUTBOUND_RETRY_WAIT = 20;
        }

        /// <summary>
        /// Starts the stand-in unless it runs already; then Dir, PortName, Receive and Sent work.
        /// </summary>
        public void Start()
        {
            if (m_socat != null)
                return;
            // The test settings put libptyioctl.so, which SerialPort.Open needs on a
            // pseudo-terminal, into LD_PRELOAD; the stand-in is built beside it.
            string lib = Environment.GetEnvironmentVariable("LD_PRELOAD");
            if (string.IsNullOrEmpty(lib) || !File.Exists(lib))
                throw new InvalidOperationException("LD_PRELOAD does not name libptyioctl.so: " + lib);
            string exe = Path.Combine(Path.GetDirectoryName(lib), "ModemStandIn.exe");

            Dir = Path.Combine(Path.GetTempPath(), "modem-standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Dir, "inbox"));
            m_socat = Process.Start(new ProcessStartInfo("socat",
                "PTY,link=" + PortName + ",raw,echo=0 \"EXEC:mono " + exe + " " + Dir + " " + Options + "\"") { UseShellExecute = false });

            // Wait for the link, then for the stand-in to answer (mono takes a moment to start).
            for (int i = 0; i < 100 && !File.Exists(PortName); i++)
                Thread.Sleep(100);
            using (SerialPort port = OpenPort())
            {
                var reply = new StringBuilder();
                port.Write("AT\r");
                while (reply.ToString().IndexOf("OK") < 0)
                    reply.Append((char)port.ReadByte());
            }
        }

        /// <summary>
        /// Opens the stand-in's port (read timeout 10 s) and makes it the port SerialIO uses.
        /// </summary>
        public SerialPort Open()
        {
            Start();
            return OpenPort();
        }

        private SerialPort OpenPort()
        {
            var port = new SerialPort(PortName, 115200) { ReadTimeout = 10000 };
            port.Open();
            SerialIO.ms_serialPort = port;
            return port;
        }

        /// <summary>
        /// An incoming SMS: a sender and a text, or a PDU in hex (with SMSC prefix) when number
        /// is null.
        /// </summary>
        public void Receive(string name, string number, string textOrPdu)
        {
            string tmp = Path.Combine(Dir, name + ".tmp");
            File.WriteAllText(tmp, number == null ? textOrPdu : number + "\n" + textOrPdu, new UTF8Encoding(false));
            File.Move(tmp, Path.Combine(Dir, "inbox", name + (number == null ? ".pdu" : ".txt")));
        }

        public string[] Sent()
        {
            return File.Exists(SentFile) ? File.ReadAllLines(SentFile) : new string[0];
        }

        public void Dispose()
        {
            SerialIO.ms_serialPort = null;
            if (m_socat == null)
                return;
            try
            {
                // TERM lets socat end the stand-in it started; KILL if it does not go.
                Process.Start("kill", "-TERM " + m_socat.Id).WaitForExit();
                if (!m_socat.WaitForExit(3000))
                    m_socat.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            Directory.Delete(Dir, true);
        }
    }

    [CollectionDefinition("Modem")]
    public class ModemCollection : ICollectionFixture<ModemStandInFixture>
    {
    }
}
