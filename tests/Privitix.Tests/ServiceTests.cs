using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ServerStandIn;
using Xunit;

namespace Privitix.Tests
{
    /// <summary>
    /// The service as a user runs it: mono-service starts a copy of its folder (own remoting port,
    /// 1 s retries), and a configuration program reaches it through SmsProxyRemotingConfigContext.
    /// </summary>
    [Collection("Modem")]
    public class ServiceTests : IDisposable
    {
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        readonly ModemStandInFixture modem;
        readonly TrackingServer server = StandIn.Start();
        readonly string dir = Path.Combine(Path.GetTempPath(), "relay-service-" + Guid.NewGuid().ToString("N"));
        Process service;

        public ServiceTests(ModemStandInFixture modem)
        {
            this.modem = modem;
            modem.Start();
        }

        public void Dispose()
        {
            if (service != null && !service.HasExited)
                service.Kill();
            server.Dispose();
            Directory.Delete(dir, true);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs a Mono program and returns its output; onListening runs once it prints "listening".
        /// </summary>
        static string Run(string exe, string arguments, Action onListening)
        {
            var start = new ProcessStartInfo("mono", exe + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            var output = new StringBuilder();
            using (Process process = Process.Start(start))
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    output.AppendLine(line);
                    if (line.StartsWith("listening") && onListening != null)
                        onListening();
                }
                process.WaitForExit();
            }
            return output.ToString();
        }

        static T Eventually<T>(Func<T> read, Func<T, bool> done, int seconds)
        {
            T value = default(T);
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(250))
            {
                if (done(value = read()))
                    break;
            }
            return value;
        }

        [Fact]
        public void ServiceRetriesUntilConfiguredThenRelaysAndStopsWithTheRelay()
        {
            string bin = Path.Combine(Root, "003_WelmeRel/bin/Debug/net48");
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(bin))
                if (Path.GetFileName(file) != "WelmeRel.SmsProxy.config")
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            string port = FreePort().ToString();
            string serviceConfig = Path.Combine(dir, "WelmeRel.SmsProxyService.exe.config");
            File.WriteAllText(serviceConfig, File.ReadAllText(serviceConfig).Replace("30180", port).Replace("\"10000\"", "\"1000\""));
            string clientConfig = Path.Combine(dir, "SmsProxyClient.config");
            File.WriteAllText(clientConfig, File.ReadAllText(Path.Combine(Root, "002_Privitix/SmsProxyClient.config")).Replace("30180", port));

            var start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + dir + "/service.lock -d:" + dir + " WelmeRel.SmsProxyService.exe") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            service = Process.Start(start);

            // the configuration program: the example, as a user runs it
            string exampleExe = Path.Combine(Root, "002_Privitix/example/bin/Debug/net48/SmsProxyConfigExample.exe");
            Func<string, string> example = arguments => Run(exampleExe, clientConfig + " " + arguments, null);
            Assert.Contains("Remotable object: tcp://127.0.0.1:" + port + "/SmsProxyRemotable.rem", Eventually(() => example("status"), output => output.Contains("running="), 30));
            // no WelmeRel.SmsProxy.config yet: the service keeps retrying and the relay stays stopped
            Thread.Sleep(2500);
            Assert.Contains("running=False", example("status"));

            example("save 127.0.0.1 " + server.Port + " relay secret " + modem.PortName + " 115200 5000 0000");
            Assert.Contains("running=True phone=True server=True", Eventually(() => example("status"), output => output.Contains("running=True"), 60));

            string events = Run(exampleExe, clientConfig + " events 15",
                () => modem.Receive("service-in", "+46701234567", "Via the service, Привет"));
            Assert.Contains("SMS to server from +46701234567: Via the service, Привет", events);

            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            Assert.True(service.WaitForExit(30000));
            Assert.Equal("no client logged in as relay", server.Send("relay", "+46701112233", "anyone there?", 1000));
        }

        [Fact]
        public void ConfigContextHostsTheObjectWithTheServicesConfiguration()
        {
            Directory.CreateDirectory(dir);
            string config = Path.Combine(dir, "service.config");
            File.WriteAllText(config, File.ReadAllText(Path.Combine(Root, "003_WelmeRel/App.config")).Replace("30180", FreePort().ToString()));
            var context = new WelmeRel.SmsProxyRemotingConfigContext.SmsProxyRemotingConfigContext();
            context.ConfigureRemoting(config, false);
            context.ConnectToClientRemotable();
            Assert.Null(context.SmsProxyRemotable);
            Assert.Equal("", context.RemotableObjectURL);

            context.ConnectToServiceRemotable();
            Assert.True(System.Runtime.Remoting.RemotingServices.IsTransparentProxy(context.SmsProxyRemotable));
            Assert.False(context.SmsProxyRemotable.IsRunning);
        }
    }
}
