/*
 * Runs as a Windows service that, on start, reads remoting settings from its own configuration
 * file, connects to the single published remotable SMS proxy object through the one registered
 * HTTP or TCP channel, and asks it to load its configuration and start. Start is requested only
 * when the loaded configuration has every required value set. If the proxy object was obtained but
 * does not report itself running, an optional timer repeats the load-and-start on each tick until
 * it does. OnStart and the timer ticks share the proxy reference and make their calls to it under
 * one lock. OnStop stops the timer and disposes the proxy.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Runtime.Remoting;
using System.Reflection;
using System.Configuration;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels.Http;

using WelmeRel.SmsProxyRemotable;
using WelmeRel.SmsProxy;

using NLog;

using Privitix.Threading;

namespace WelmeRel.SmsProxyService
{
    public class SmsProxyService : ServiceBase
    {
        static NLog.Logger m_nlog = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created only by CheckForTimedSmsProxyStartRetry, so it stays null when no retry loop was
        /// armed; OnStop checks for that.
        /// </summary>
        private System.Timers.Timer m_tryStartSmsProxyTimer;

        /// <summary>
        /// Client proxy returned by RemotingServices.Connect, so every call on it goes through the
        /// remoting channel. It is assigned once in OnStart and stays null if the connect step
        /// never ran or threw.
        /// </summary>
        private SmsProxyRemotable.SmsProxyRemotable m_smsProxyRemotable;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so this lock keeps a tick's
        /// remote calls from interleaving with OnStart or with another tick.
        /// </summary>
        private object m_remotableLock = new object();

        private System.ComponentModel.IContainer components = null;

        public SmsProxyService()
        {   
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {   
            try
            {

                // The remoting section is read from the service's own executable path plus
                // ".config", the same file that holds its appSettings.
                string configFileLocation = Assembly.GetExecutingAssembly().Location + ".config";
                RemotingConfiguration.Configure(configFileLocation, false);
                WellKnownServiceTypeEntry[] wellKnownServices = RemotingConfiguration.GetRegisteredWellKnownServiceTypes();

                // The URL is built from channel 0 and service 0, so only a configuration with
                // exactly one of each is used. With two channels, for example, the else branch
                // logs both counts, the proxy stays null and no retry loop is armed.
                if (wellKnownServices.Length == 1 && ChannelServices.RegisteredChannels.Length == 1)
                {
                    // Stays empty when the registered channel is neither HTTP nor TCP.
                    string typeUrl = "";

                    // Get registered channel
                    IChannel registeredChannel = ChannelServices.RegisteredChannels[0];
                    if (registeredChannel is HttpChannel)
                    {
                        HttpChannel httpChannel = (HttpChannel)registeredChannel;
                        typeUrl = httpChannel.GetUrlsForUri(wellKnownServices[0].ObjectUri)[0];
                    }
                    else if (registeredChannel is TcpChannel)
                    {
                        TcpChannel tcpChannel = (TcpChannel)registeredChannel;
                        typeUrl = tcpChannel.GetUrlsForUri(wellKnownServices[0].ObjectUri)[0];
                    }

                    m_nlog.Debug("typeUrl is " + typeUrl);
                    
                    // Connect only builds the proxy; the first real remote call is
                    // LoadConfiguration below.
                    object smsProxyRemotableInstance = RemotingServices.Connect(
                        typeof(WelmeRel.SmsProxyRemotable.SmsProxyRemotable), typeUrl);

                    using (TimedLock.Lock(m_remotableLock))
                    {
                        m_smsProxyRemotable = (WelmeRel.SmsProxyRemotable.SmsProxyRemotable)smsProxyRemotableInstance;
                        bool configurationLoaded = m_smsProxyRemotable.LoadConfiguration();
                        SmsProxyConfiguration config = m_smsProxyRemotable.SmsProxyConfiguration;

                        // Empty strings and -1 serve as unset markers; ServerPort,
                        // SerialPortReadTimeout and SimPinCode are passed on unchecked. When any
                        // required value is missing nothing is started, and the IsRunning check
                        // further down arms the retry loop instead.
                        if (configurationLoaded
                        && config.ServerAddress != ""
                        && config.UserName != ""
                        && config.Password != ""
                        && config.BaudRate != -1
                        && config.SerialPortInfo.Name != ""
                        && config.SerialPortInfo.Description != ""
                        && config.SerialPortInfo.MaxBaudRate != -1)
                        {
                            m_nlog.Info("Found necessary config values, starting proxy");
                            m_smsProxyRemotable.Start(
                                                        serverAddress: config.ServerAddress,
                                                        serverPort: config.ServerPort,
                                                        userName: config.UserName,
                                                        password: config.Password,
                                                        serialPortInfo: config.SerialPortInfo,
                                                        baudrate: config.BaudRate,
                                                        serialPortReadTimeout: config.SerialPortReadTimeout,
                                                        simPinCode: config.SimPinCode
                                                    );
                        }
                    }
                }
                else
                {
                    m_nlog.Info("SmsProxyService: OnStart: Number of registered services or channels was unexpected. Services:"
                        + wellKnownServices.Length + ". Channels:" + ChannelServices.RegisteredChannels.Length);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, so the service still reports a successful start. If
                // the failure happened after the proxy was assigned, the retry logic below still
                // runs.
                m_nlog.Error("SmsProxyService: OnStart: Error:" + ex.Message);
            }

            // The retry loop is armed only when a proxy object was obtained; if Connect itself
            // failed there is nothing to retry against. A relay that cannot be reached counts as
            // not running, so the retry loop is armed for it too.
            if (m_smsProxyRemotable != null)
            {
                using (TimedLock.Lock(m_remotableLock))
                {
                    bool running = false;
                    try
                    {
                        running = m_smsProxyRemotable.IsRunning;
                    }
                    catch (Exception ex)
                    {
                        m_nlog.Error("SmsProxyService: OnStart: Error:" + ex.Message);
                    }
                    if (running == false)
                    {
                        CheckForTimedSmsProxyStartRetry();
                    }
                }
            }
        }

        /// <summary>
        /// The RetrySmsProxyStartOnStart setting decides the loop. "true" arms a timer at
        /// RetrySmsProxyStartInterval milliseconds, or 30000 when that value is absent or not an
        /// integer. "false" arms nothing. An absent or unparseable flag arms a 30000 ms timer and
        /// ignores the interval setting. For example, "true" with "5000" ticks every 5 s.
        /// </summary>
        private void CheckForTimedSmsProxyStartRetry()
        {
            try
            {
                bool retrySmsProxyStartOnStart;
                if (bool.TryParse(ConfigurationManager.AppSettings["RetrySmsProxyStartOnStart"], out retrySmsProxyStartOnStart))
                {
                    if (retrySmsProxyStartOnStart == true)
                    {
                        int retrySmsProxyStartInterval;
                        if (int.TryParse(ConfigurationManager.AppSettings["RetrySmsProxyStartInterval"], out retrySmsProxyStartInterval))
                        {
                            // The interval is in milliseconds. A value of zero or less makes the
                            // Timer constructor throw ArgumentException, which is caught below and
                            // leaves the loop unarmed.
                            m_tryStartSmsProxyTimer = new System.Timers.Timer(retrySmsProxyStartInterval);
                        }
                        else
                        {
                            m_tryStartSmsProxyTimer = new System.Timers.Timer(30000);
                        }
                        m_tryStartSmsProxyTimer.Enabled = true;
                        // AutoReset keeps the timer firing until TimedTryStartSmsProxy stops it
                        // after seeing the proxy running.
                        m_tryStartSmsProxyTimer.AutoReset = true;
                        m_tryStartSmsProxyTimer.Elapsed += new System.Timers.ElapsedEventHandler(TimedTryStartSmsProxy);
                        m_nlog.Info("SmsProxyService: TimedTryStartSmsProxy: Beginning SmsProxy start retry loop.");
                        m_tryStartSmsProxyTimer.Start();
                    }
                }
                else
                {
                    // A missing or malformed flag is treated as enabled, always with the default
                    // 30 s interval.
                    m_tryStartSmsProxyTimer = new System.Timers.Timer(30000);
                    m_tryStartSmsProxyTimer.Enabled = true;
                    m_tryStartSmsProxyTimer.AutoReset = true;
                    m_tryStartSmsProxyTimer.Elapsed += new System.Timers.ElapsedEventHandler(TimedTryStartSmsProxy);
                    m_nlog.Info("SmsProxyService: TimedTryStartSmsProxy: Beginning SmsProxy start retry loop.");
                    m_tryStartSmsProxyTimer.Start();
                }
            }
            catch (ConfigurationErrorsException configException)
            {
                m_nlog.Error("SmsProxyService: Error reading the service appSettings. " + configException.Message);
            }
            catch (ArgumentException argException)
            {
                // Reached when the configured interval is zero or negative, e.g. "0" or "-1",
                // because the Timer constructor rejects it.
                m_nlog.Error("SmsProxyService: The RetrySmsProxyStartInterval appSetting was invalid. " + argException.Message);
            }
        }

        /// <summary>
        /// Each tick asks the proxy whether it runs, and if not reloads the configuration and
        /// applies the same completeness check as OnStart before calling Start. The timer is
        /// stopped once the proxy reports running, whether that happened on this tick or earlier.
        /// </summary>
        private void TimedTryStartSmsProxy(Object sender, System.Timers.ElapsedEventArgs e)
        {
            m_nlog.Info("SmsProxyService: TimedTryStartSmsProxy: Tick!");
            using (TimedLock.Lock(m_remotableLock))
            {
                if (m_smsProxyRemotable != null)
                {
                    if (m_smsProxyRemotable.IsRunning == false)
                    {
                        m_nlog.Info("SmsProxyService: TimedTryStartSmsProxy: SmsProxy was not running. Trying to reload configuration file.");
                        // Configuration is reloaded on every tick rather than reused from OnStart,
                        // so a configuration that was incomplete at start is read again before
                        // each attempt.
                        bool configurationLoaded = m_smsProxyRemotable.LoadConfiguration();
                        SmsProxyConfiguration config = m_smsProxyRemotable.SmsProxyConfiguration;

                        if (configurationLoaded
                        && config.ServerAddress != ""
                        && config.UserName != ""
                        && config.Password != ""
                        && config.BaudRate != -1
                        && config.SerialPortInfo.Name != ""
                        && config.SerialPortInfo.Description != ""
                        && config.SerialPortInfo.MaxBaudRate != -1)
                        {
                            m_nlog.Info("SmsProxyService: TimedTryStartSmsProxy: Trying to start SmsProxy");
                            m_smsProxyRemotable.Start(
                                                        serverAddress: config.ServerAddress,
                                                        serverPort: config.ServerPort,
                                                        userName: config.UserName,
                                                        password: config.Password,
                                                        serialPortInfo: config.SerialPortInfo,
                                                        baudrate: config.BaudRate,
                                                        serialPortReadTimeout: config.SerialPortReadTimeout,
                                                        simPinCode: config.SimPinCode
                                                    );
                        }

                        // IsRunning is queried again instead of trusting Start. If the start did
                        // not take effect, the timer keeps running and the next tick tries again.
                        if (m_smsProxyRemotable.IsRunning == true)
                        {
                            m_tryStartSmsProxyTimer.Stop();
                        }
                    }
                    else
                    {
                        m_nlog.Info("SmsProxyService: TimedTryStartSmsProxy: SmsProxy was already running. Ending the retry loop.");
                        // Stop the timer.
                        m_tryStartSmsProxyTimer.Stop();
                    }
                }
                else
                {
                    m_nlog.Info("SmsProxyService: TimedTryStartSmsProxy: m_smsProxyRemotable was null");
                }
            }
        }

        /// <summary>
        /// Tears down in two steps: it stops the retry timer, then disposes the proxy. Each step
        /// runs only when its field was set, which matters when OnStart failed before creating
        /// either.
        /// </summary>
        protected override void OnStop()
        {
            m_nlog.Info("SmsProxyService: Stopping service");
            // The retry timer is stopped first, so no new tick starts after OnStop.
            if (m_tryStartSmsProxyTimer != null)
            {
                m_tryStartSmsProxyTimer.Stop();
            }
            if (m_smsProxyRemotable != null)
            {
                m_smsProxyRemotable.Dispose();
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container that Dispose later releases and sets the designer default service
        /// name.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
