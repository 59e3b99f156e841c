/*
 * Connects to the relay's remotable object as a client and runs one command against it, chosen by
 * the second argument; the first argument names the client remoting config file. Remoting is
 * configured first and the client remotable is tried. Only if that yields nothing is the service
 * remotable used. Every command goes through the same relay object and prints its result. Main
 * returns 0 on success and 2 for usage errors or unknown commands.
 */
using System;
using System.Threading;
using WelmeRel.SmsProxy;
using WelmeRel.SmsProxyRemotable;

namespace WelmeRel.SmsProxyConfigExample
{
    /// <summary>
    /// Example configuration program: connects to the running service's remotable object through
    /// SmsProxyRemotingConfigContext and a client remoting config file, then runs one command.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Both the config file and a command are required; anything shorter prints usage and
            // returns 2.
            if (args.Length < 2)
                return Usage();

            var context = new SmsProxyRemotingConfigContext.SmsProxyRemotingConfigContext();
            context.ConfigureRemoting(args[0], false);
            context.ConnectToClientRemotable();
            // Given the service's own configuration instead, this program hosts the relay itself.
            if (context.SmsProxyRemotable == null)
                context.ConnectToServiceRemotable();
            Console.WriteLine("Remotable object: " + context.RemotableObjectURL);
            SmsProxyRemotable.SmsProxyRemotable relay = context.SmsProxyRemotable;

            try
            {
                switch (args[1])
                {
                    case "status":
                        Console.WriteLine("running={0} phone={1} server={2}", relay.IsRunning, relay.IsPhoneConnected, relay.IsServerConnected);
                        var config = relay.SmsProxyConfiguration;
                        Console.WriteLine("config: server={0}:{1} user={2} port={3} baud={4}", config.ServerAddress, config.ServerPort, config.UserName,
                            config.SerialPortInfo == null ? null : config.SerialPortInfo.Name, config.BaudRate);
                        break;
                    case "start":
                        // Reloads the stored configuration first, so Start gets the saved values
                        // rather than whatever the relay held in memory.
                        relay.LoadConfiguration();
                        var saved = relay.SmsProxyConfiguration;
                        relay.Start(saved.ServerAddress, saved.ServerPort, saved.UserName, saved.Password, saved.SerialPortInfo, saved.BaudRate, saved.SerialPortReadTimeout, saved.SimPinCode);
                        Console.WriteLine("running={0}", relay.IsRunning);
                        break;
                    case "stop":
                        relay.Stop();
                        Console.WriteLine("running={0}", relay.IsRunning);
                        break;
                    case "save":
                        // Arguments by position are: 2 server, 3 port, 4 user, 5 password, 6
                        // serial port, 7 baud rate, 8 read timeout, 9 SIM PIN. The baud rate
                        // serves both as the port's maximum and as the rate to save. With fewer
                        // than ten arguments the array access throws, and the catch below prints
                        // usage.
                        relay.SaveConfiguration(args[2], int.Parse(args[3]), args[4], args[5], PortInfo(args[6], args[7]), int.Parse(args[7]), int.Parse(args[8]), args[9]);
                        Console.WriteLine("saved");
                        break;
                    case "test-phone":
                        // The same layout shifted down: 2 serial port, 3 baud rate, 4 read
                        // timeout, 5 SIM PIN.
                        Console.WriteLine("phone ok={0}", relay.TestPhoneConnection(PortInfo(args[2], args[3]), int.Parse(args[3]), int.Parse(args[4]), args[5]));
                        break;
                    case "test-server":
                        Console.WriteLine("server ok={0}", relay.TestServerConnection(args[2], int.Parse(args[3]), args[4], args[5]));
                        break;
                    case "at":
                        Console.WriteLine(relay.ExecuteATCommand(args[2]));
                        break;
                    case "events":
                        // Parsed before subscribing, so a bad number ends in usage with no handler
                        // left attached.
                        int seconds = int.Parse(args[2]);
                        ClientEventsWrapper events = context.ClientEventsWrapper;
                        events.OnProxyStarted += message => Console.WriteLine("proxy started: " + message);
                        events.OnProxyStopped += message => Console.WriteLine("proxy stopped: " + message);
                        events.OnServerConnected += message => Console.WriteLine("server connected");
                        events.OnServerDisconnected += message => Console.WriteLine("server disconnected");
                        events.OnMessageToServer += sms => Console.WriteLine("SMS to server from {0}: {1}", sms.Originator, sms.Text);
                        events.OnMessageToPhone += sms => Console.WriteLine("SMS to phone for {0}: {1}", sms.Recipient, sms.Text);
                        // The console handlers sit on the wrapper's events, and the relay's events
                        // are subscribed with the wrapper's handler methods. Each of the six is
                        // removed again after the wait.
                        relay.OnProxyStarted += events.ProxyStartedHandler;
                        relay.OnProxyStopped += events.ProxyStoppedHandler;
                        relay.OnServerConnected += events.ServerConnectedHandler;
                        relay.OnServerDisconnected += events.ServerDisconnectedHandler;
                        relay.OnMessageToServer += events.MessageToServerHandler;
                        relay.OnMessageToPhone += events.MessageToPhoneHandler;
                        Console.WriteLine("listening for {0} s", args[2]);
                        // Blocks the main thread, so any output during the wait comes from event
                        // handlers running on other threads.
                        Thread.Sleep(seconds * 1000);
                        relay.OnProxyStarted -= events.ProxyStartedHandler;
                        relay.OnProxyStopped -= events.ProxyStoppedHandler;
                        relay.OnServerConnected -= events.ServerConnectedHandler;
                        relay.OnServerDisconnected -= events.ServerDisconnectedHandler;
                        relay.OnMessageToServer -= events.MessageToServerHandler;
                        relay.OnMessageToPhone -= events.MessageToPhoneHandler;
                        break;
                    default:
                        Console.WriteLine("unknown command " + args[1]);
                        // Unlike a missing argument, an unknown command prints no usage text.
                        return 2;
                }
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException)
            {
                // a missing or malformed argument
                return Usage();
            }
            return 0;
        }

        /// <summary>
        /// Always returns 2, so callers can return its result directly as the exit code.
        /// </summary>
        static int Usage()
        {
            Console.WriteLine("usage: SmsProxyConfigExample <client remoting config> <command> [arguments]");
            Console.WriteLine("  status | start | stop | events <seconds> | at <AT command>");
            Console.WriteLine("  save <server> <port> <user> <password> <serial port> <baud rate> <read timeout ms> <SIM PIN>");
            Console.WriteLine("  test-phone <serial port> <baud rate> <read timeout ms> <SIM PIN>");
            Console.WriteLine("  test-server <server> <port> <user> <password>");
            return 2;
        }

        static SerialConnection.SerialPortInfo PortInfo(string name, string baudRate)
        {
            // The port name doubles as its description. A non-numeric baud rate throws
            // FormatException here, which Main turns into the usage text.
            return new SerialConnection.SerialPortInfo { Name = name, Description = name, MaxBaudRate = int.Parse(baudRate) };
        }
    }
}
