/*
 * Runs the service the way a user would: each test copies the built service folder into its own
 * temporary directory and rewrites the remoting port and retry interval in its config. It then
 * starts the service with mono-service and drives it through the example configuration program,
 * whose standard output is searched for expected text. StartService must run before Example,
 * because it sets the client configuration path that Example passes on. Dispose kills a service
 * still running and removes the folder. The installer and the configuration context are checked
 * in-process against the service's configuration files.
 */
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
        /// <summary>
        /// Goes up five levels from the test output folder to reach the folder that holds the
        /// projects' build outputs.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        readonly ModemStandInFixture modem;
        readonly TrackingServer server = StandIn.Start();
        /// <summary>
        /// A unique folder per test instance, so parallel or leftover runs never share a lock file,
        /// log or configuration.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "relay-service-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set only by StartService; Dispose checks it for null because some tests never start a
        /// service.
        /// </summary>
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
            // Binding to port 0 lets the system choose a free port, which is read back and then
            // released for the service to take.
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
            // UTF-8 output and LANG together keep the Cyrillic text in the example's output
            // comparable.
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            var output = new StringBuilder();
            using (Process process = Process.Start(start))
            {
                string line;
                // Reads until the process closes its output. Every line starting with "listening"
                // triggers onListening, so the SMS is placed only after the example has
                // subscribed.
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
            // The first read happens immediately, then one every 250 ms until done or the time
            // runs out. The last value is returned either way, so a failing assertion shows it.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(250))
            {
                if (done(value = read()))
                    break;
            }
            return value;
        }

        static readonly string ExampleExe = Path.Combine(Root, "WelmeRel.SmsProxyRemotingConfigContext/example/bin/Debug/net48/SmsProxyConfigExample.exe");
        string clientConfig;

        /// <summary>The configuration program: the example, as a user runs it.</summary>
        string Example(string arguments)
        {
            return Run(ExampleExe, clientConfig + " " + arguments, null);
        }

        void StartService(int retryInterval, string machineName = "127.0.0.1")
        {
            string bin = Path.Combine(Root, "WelmeRel.SmsProxyService/bin/Debug/net48");
            Directory.CreateDirectory(dir);
            // Copies every file except the relay's own configuration, so the service starts
            // unconfigured.
            foreach (string file in Directory.GetFiles(bin))
                if (Path.GetFileName(file) != "WelmeRel.SmsProxy.config")
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            string port = FreePort().ToString();
            string serviceConfig = Path.Combine(dir, "WelmeRel.SmsProxyService.exe.config");
            // Replaces the shipped remoting port, retry interval and machine name with this test's
            // values.
            File.WriteAllText(serviceConfig, File.ReadAllText(serviceConfig).Replace("30180", port).Replace("\"10000\"", "\"" + retryInterval + "\"").Replace("machineName=\"127.0.0.1\"", "machineName=\"" + machineName + "\""));
            clientConfig = Path.Combine(dir, "SmsProxyClient.config");
            // The client configuration gets the same port, so the example reaches this test's
            // service.
            File.WriteAllText(clientConfig, File.ReadAllText(Path.Combine(Root, "WelmeRel.SmsProxyRemotingConfigContext/SmsProxyClient.config")).Replace("30180", port));

            // --no-daemon keeps the service in the foreground, so the Process object tracks it.
            // The lock file and working directory both sit in the temporary folder.
            var start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + dir + "/service.lock -d:" + dir + " WelmeRel.SmsProxyService.exe") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            service = Process.Start(start);
            // A status output containing "running=" means the remotable object answers, and the
            // URL must carry the rewritten port. The check allows up to 30 s for startup.
            Assert.Contains("Remotable object: tcp://127.0.0.1:" + port + "/SmsProxyRemotable.rem", Eventually(() => Example("status"), output => output.Contains("running="), 30));
        }

        void StopService()
        {
            // Sends SIGTERM, as a user stopping the service would, and then expects an exit within
            // 20 s.
            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            Assert.True(service.WaitForExit(20000));
        }

        [Fact]
        public void ServiceRetriesUntilConfiguredThenRelaysAndStopsWithTheRelay()
        {
            StartService(1000);
            // no WelmeRel.SmsProxy.config yet: the service keeps retrying and the relay stays stopped
            Thread.Sleep(2500);
            Assert.Contains("running=False", Example("status"));

            Example("save 127.0.0.1 " + server.Port + " relay secret " + modem.PortName + " 115200 5000 0000");
            Assert.Contains("running=True phone=True server=True", Eventually(() => Example("status"), output => output.Contains("running=True"), 60));

            // The example listens for events, and the modem receives the SMS only once it has
            // printed "listening".
            string events = Run(ExampleExe, clientConfig + " events 15",
                () => modem.Receive("service-in", "+46701234567", "Via the service, Привет"));
            Assert.Contains("SMS to server from +46701234567: Via the service, Привет", events);

            StopService();
            // After the service stops, the server has no logged-in relay, which shows the relay
            // stopped with it.
            Assert.Equal("no client logged in as relay", server.Send("relay", "+46701112233", "anyone there?", 1000));
        }

        [Fact]
        public void ServiceEndsWhenStoppedDuringARetry()
        {
            StartService(10000);
            // A non-numeric port makes the example print its usage instead of saving.
            Assert.Contains("usage:", Example("save 127.0.0.1 not-a-port"));
            Example("save 127.0.0.1 " + server.Port + " relay wrong " + modem.PortName + " 115200 5000 0000");
            // each retry connects the modem (some seconds), then fails at the login: stop the second meanwhile
            string log = Path.Combine(dir, "logs/WelmeRel.SmsProxyService.log");
            // More than two pieces after the split means at least two "Trying to start SmsProxy"
            // entries, so the second attempt is under way.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(log) && File.ReadAllText(log).Split(new[] { "Trying to start SmsProxy" }, StringSplitOptions.None).Length > 2, 40000));
            Thread.Sleep(1000);
            // Stopping falls inside a retry or its 10 s wait, and the service must still exit
            // within StopService's 20 s.
            StopService();
        }

        [Fact]
        public void ServiceStartsTheRelayAtTheConfiguredBaudRate()
        {
            StartService(1000);
            // a baud rate below the port's maximum
            var config = new WelmeRel.SmsProxy.SmsProxyConfiguration(Path.Combine(dir, "WelmeRel.SmsProxy.config"));
            // 9600 is below the port's maximum of 115200, so the status can only show it if the
            // service takes the configured rate.
            config.LoadConfiguration("127.0.0.1", server.Port, "relay", "secret", "0000", 9600, modem.PortName, "modem stand-in", 115200, 5000);
            config.SaveConfiguration();
            Assert.Contains("running=True", Eventually(() => Example("status"), output => output.Contains("running=True"), 60));
            Assert.Contains("baud=9600", Example("status"));
        }

        [Fact]
        public void ServiceStaysUpWhenItCannotReachItsRelayAtStart()
        {
            // the channel's machine name does not resolve, so the service's own connection fails; a client's by address works
            StartService(1000, "nowhere.invalid");
            Example("save 127.0.0.1 " + server.Port + " relay secret " + modem.PortName + " 115200 5000 0000");
            Assert.Contains("running=True", Example("start"));
        }

        [Fact]
        public void InstallerTakesTheServiceNameFromTheServicesConfiguration()
        {
            string bin = Path.Combine(Root, "WelmeRel.SmsProxyService/bin/Debug/net48");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "WelmeRel.SmsProxyService.exe");
            File.Copy(Path.Combine(bin, "WelmeRel.SmsProxyService.exe"), exe);
            // Adds a ServiceName setting to the copy beside the executable, and the installer must
            // pick it up from there.
            File.WriteAllText(exe + ".config", File.ReadAllText(Path.Combine(bin, "WelmeRel.SmsProxyService.exe.config")).Replace("<appSettings>", "<appSettings><add key=\"ServiceName\" value=\"SmsProxy2\" />"));
            Type type = System.Reflection.Assembly.LoadFrom(exe).GetType("WelmeRel.SmsProxyService.ProjectInstaller");
            var installers = (System.Collections.IList)type.GetProperty("Installers").GetValue(Activator.CreateInstance(type));
            // The second installer in the list is the one whose ServiceName is checked.
            object serviceInstaller = installers[1];
            Assert.Equal("SmsProxy2", serviceInstaller.GetType().GetProperty("ServiceName").GetValue(serviceInstaller));
        }

        [Fact]
        public void ConfigContextHostsTheObjectWithTheServicesConfiguration()
        {
            Directory.CreateDirectory(dir);
            string config = Path.Combine(dir, "service.config");
            File.WriteAllText(config, File.ReadAllText(Path.Combine(Root, "WelmeRel.SmsProxyService/App.config")).Replace("30180", FreePort().ToString()));
            var context = new WelmeRel.SmsProxyRemotingConfigContext.SmsProxyRemotingConfigContext();
            // Configures remoting from the service's App.config with a free port in place of the
            // shipped one.
            context.ConfigureRemoting(config, false);
            context.ConnectToClientRemotable();
            // No client-side remotable is configured, so the context gives null and an empty URL.
            Assert.Null(context.SmsProxyRemotable);
            Assert.Equal("", context.RemotableObjectURL);

            context.ConnectToServiceRemotable();
            Assert.True(System.Runtime.Remoting.RemotingServices.IsTransparentProxy(context.SmsProxyRemotable));
            // IsRunning answers through the transparent proxy, which shows the object is reachable
            // in this process after ConfigureRemoting.
            Assert.False(context.SmsProxyRemotable.IsRunning);
        }
    }
}
