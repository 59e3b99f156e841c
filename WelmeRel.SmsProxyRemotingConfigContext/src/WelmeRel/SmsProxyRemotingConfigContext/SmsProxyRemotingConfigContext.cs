/*
 * Loads .NET Remoting settings from a configuration file and then obtains a transparent proxy to a
 * SmsProxyRemotable object. The proxy comes either from the one configured well-known service type
 * and channel, or from the one configured well-known client type. ConfigureRemoting has to run
 * first, because both connect methods and RemotableObjectURL read only what that configuration
 * registered. A connected proxy is stored in one field and returned by a property. When the
 * registration counts don't match, or Connect returns no proxy, that field keeps its previous
 * value.
 */
using System;
using System.Runtime.Remoting;
using WelmeRel.SmsProxyRemotable;

namespace WelmeRel.SmsProxyRemotingConfigContext
{
	public class SmsProxyRemotingConfigContext : MarshalByRefObject
	{
        private ClientEventsWrapper m_clientEventsWrapper = new ClientEventsWrapper();
 #region "Functions - Setup Remoting"
        private SmsProxyRemotable.SmsProxyRemotable m_smsProxyRemotable;

        public void ConfigureRemoting(string strFileName, bool bEnableSecurity)
        {
            RemotingConfiguration.Configure(strFileName, bEnableSecurity);
        }

        public void ConnectToServiceRemotable()
        {
            WellKnownServiceTypeEntry[] objRegisteredWellKnownServiceTypes;
            string strSmsProxyRemotableURL;
            System.Runtime.Remoting.Channels.IChannel objMyChannel;
            System.Runtime.Remoting.Channels.Http.HttpChannel objHttpChannel;
            System.Runtime.Remoting.Channels.Tcp.TcpChannel objTcpChannel;
            object objRemote;

            objRegisteredWellKnownServiceTypes = RemotingConfiguration.GetRegisteredWellKnownServiceTypes();
            // The service-side lookup only works with exactly one registered service type and
            // exactly one channel; in any other case the method does nothing.
            if ((objRegisteredWellKnownServiceTypes.Length == 1)
                && (System.Runtime.Remoting.Channels.ChannelServices.RegisteredChannels.Length == 1))
            {
                // Find the URL for objSmsProxyRemotable
                strSmsProxyRemotableURL = "";
                // Only HTTP and TCP channels produce a URL here; any other channel type leaves the
                // URL empty before Connect is called.
                objMyChannel = System.Runtime.Remoting.Channels.ChannelServices.RegisteredChannels[0];
                if (objMyChannel is System.Runtime.Remoting.Channels.Http.HttpChannel)
                {
                    objHttpChannel = (System.Runtime.Remoting.Channels.Http.HttpChannel)objMyChannel;
                    // The first URL that the channel reports for the service's object URI is used.
                    strSmsProxyRemotableURL = objHttpChannel.GetUrlsForUri(objRegisteredWellKnownServiceTypes[0].ObjectUri)[0];
                }else if(objMyChannel is System.Runtime.Remoting.Channels.Tcp.TcpChannel)
                {
                    objTcpChannel = (System.Runtime.Remoting.Channels.Tcp.TcpChannel)objMyChannel;
                    strSmsProxyRemotableURL = objTcpChannel.GetUrlsForUri(objRegisteredWellKnownServiceTypes[0].ObjectUri)[0];
                }

                objRemote = RemotingServices.Connect(typeof(SmsProxyRemotable.SmsProxyRemotable), strSmsProxyRemotableURL);
                // The stored proxy is replaced only when Connect returned a transparent proxy.
                if (RemotingServices.IsTransparentProxy(objRemote))
                {
                    m_smsProxyRemotable = (SmsProxyRemotable.SmsProxyRemotable)objRemote;
                }
            }
        }

        public void ConnectToClientRemotable()
        {
            WellKnownClientTypeEntry[] objRegisteredWellKnownClientTypes;
            object objRemote;

            objRegisteredWellKnownClientTypes = RemotingConfiguration.GetRegisteredWellKnownClientTypes();
            // Exactly one registered client type is required; with zero or several, the stored
            // proxy is left as it was.
            if (objRegisteredWellKnownClientTypes.Length == 1)
            {
                objRemote = RemotingServices.Connect(typeof(SmsProxyRemotable.SmsProxyRemotable), objRegisteredWellKnownClientTypes[0].ObjectUrl);
                if (RemotingServices.IsTransparentProxy(objRemote))
                {
                    m_smsProxyRemotable = (SmsProxyRemotable.SmsProxyRemotable)objRemote;
                }
            }
        }
 #endregion

 #region "Properties"
        public SmsProxyRemotable.SmsProxyRemotable SmsProxyRemotable
        {
            get { return m_smsProxyRemotable; }
        }

        public ClientEventsWrapper ClientEventsWrapper
        {
            get { return m_clientEventsWrapper; }
        }

        public string RemotableObjectURL
        {
            get
            {
               // Return the first object url
                string strRemotableObjectURL;
                WellKnownClientTypeEntry[] objRegisteredWellKnownClientTypes;

                strRemotableObjectURL = "";
                objRegisteredWellKnownClientTypes = RemotingConfiguration.GetRegisteredWellKnownClientTypes();
                // This follows the same single-entry rule as ConnectToClientRemotable, so an empty
                // string comes back when zero or several client types are registered.
                if (objRegisteredWellKnownClientTypes.Length == 1)
                {
                    strRemotableObjectURL = objRegisteredWellKnownClientTypes[0].ObjectUrl;
                }

                return strRemotableObjectURL;
            }

        }
 #endregion

        /// <summary>
        /// Returning null gives this object an infinite remoting lease, so the lease manager does
        /// not disconnect it while it is exposed remotely.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
