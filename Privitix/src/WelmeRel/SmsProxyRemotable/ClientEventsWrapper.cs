/*
 * Lets a remoting client subscribe to SMS proxy, server-connection and phone events through a
 * single object that derives from MarshalByRefObject, so other application domains or processes
 * reach it by reference rather than by a serialized copy. Each public event has custom add/remove
 * accessors that combine or remove handlers on a private delegate field. Each matching public
 * *Handler method invokes that field, so any source whose delegate type fits the handler's
 * signature can push its notifications through to every client subscriber. The fields start as
 * no-op delegates, and the lifetime override keeps the object from expiring while clients still
 * hold it.
 */
namespace WelmeRel.SmsProxyRemotable
{
    using WelmeRel.SmsProxy;
    using Privitix.Sms.SmsLib;
    using NLog;
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;

    // Wraps the normal SmsProxy events so it is accessible through remote communication.
    public class ClientEventsWrapper
        : MarshalByRefObject
    {
        // Sms Proxy events to wrap:
        public delegate void DefaultDelegate(string message);
        public delegate void MessageDelegate(string strNr, string strTxt);

        /// <summary>
        /// The Synchronized attribute locks on this instance, so every add and remove below
        /// serializes on one lock. Because delegates are immutable, Combine builds a new list and
        /// assigns it, and a handler call already in progress keeps running over the list it read.
        /// </summary>
        public event DefaultDelegate OnProxyStarted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                // Combine appends to the end of the invocation list, so subscribers run in
                // subscription order, and adding the same handler twice makes it run twice per
                // event.
                this.m_OnProxyStarted = (DefaultDelegate)Delegate.Combine(this.m_OnProxyStarted, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                // If value is not in the list, Remove returns it unchanged. If value was added
                // twice, only its last occurrence is removed. Removing the last real subscriber
                // leaves the no-op placeholder, for example [noop, A] minus A gives [noop], so the
                // field never becomes null.
                this.m_OnProxyStarted = (DefaultDelegate)Delegate.Remove(this.m_OnProxyStarted, value);
            }
        }
        public event DefaultDelegate OnProxyStopped
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_OnProxyStopped = (DefaultDelegate)Delegate.Combine(this.m_OnProxyStopped, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_OnProxyStopped = (DefaultDelegate)Delegate.Remove(this.m_OnProxyStopped, value);
            }
        }
        /// <summary>
        /// The two message events reuse the delegate types declared on SmsProxy, so a handler
        /// written against SmsProxy can subscribe here without change.
        /// </summary>
        public event SmsProxy.OutboundMessageEvent OnMessageToPhone
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_OnMessageToPhone = (SmsProxy.OutboundMessageEvent)Delegate.Combine(this.m_OnMessageToPhone, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_OnMessageToPhone = (SmsProxy.OutboundMessageEvent)Delegate.Remove(this.m_OnMessageToPhone, value);
            }
        }
        public event SmsProxy.InboundMessageEvent OnMessageToServer
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_OnMessageToServer = (SmsProxy.InboundMessageEvent)Delegate.Combine(this.m_OnMessageToServer, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_OnMessageToServer = (SmsProxy.InboundMessageEvent)Delegate.Remove(this.m_OnMessageToServer, value);
            }
        }
        /// <summary>
        /// This is the only event with the standard EventHandler shape; the forwarding method
        /// passes the sender and arguments through as received.
        /// </summary>
        public event EventHandler OnServerConnectionError
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_OnServerConnectionError = (EventHandler)Delegate.Combine(this.m_OnServerConnectionError, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_OnServerConnectionError = (EventHandler)Delegate.Remove(this.m_OnServerConnectionError, value);
            }
        }
        public event DefaultDelegate OnServerConnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_OnServerConnected = (DefaultDelegate)Delegate.Combine(this.m_OnServerConnected, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_OnServerConnected = (DefaultDelegate)Delegate.Remove(this.m_OnServerConnected, value);
            }
        }
        public event DefaultDelegate OnServerDisconnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_OnServerDisconnected = (DefaultDelegate)Delegate.Combine(this.m_OnServerDisconnected, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_OnServerDisconnected = (DefaultDelegate)Delegate.Remove(this.m_OnServerDisconnected, value);
            }
        }
        /// <summary>
        /// Phone events carry the Phone instance itself, which the subscriber receives as an
        /// argument.
        /// </summary>
        public event Phone.ConnectedHandle OnPhoneConnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_OnPhoneConnected = (Phone.ConnectedHandle)Delegate.Combine(this.m_OnPhoneConnected, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_OnPhoneConnected = (Phone.ConnectedHandle)Delegate.Remove(this.m_OnPhoneConnected, value);
            }
        }
        public event Phone.DisconnectedHandle OnPhoneDisconnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_OnPhoneDisconnected = (Phone.DisconnectedHandle)Delegate.Combine(this.m_OnPhoneDisconnected, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_OnPhoneDisconnected = (Phone.DisconnectedHandle)Delegate.Remove(this.m_OnPhoneDisconnected, value);
            }
        }
        public event Phone.SendSMSTimeOutHandle OnPhoneSendSMSTimeOutError
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_OnPhoneSendSMSTimeOutError = (Phone.SendSMSTimeOutHandle)Delegate.Combine(this.m_OnPhoneSendSMSTimeOutError, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_OnPhoneSendSMSTimeOutError = (Phone.SendSMSTimeOutHandle)Delegate.Remove(this.m_OnPhoneSendSMSTimeOutError, value);
            }
        }

        public event Phone.DeleteSMSErrorHandle OnPhoneDeleteSMSError
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_OnPhoneDeleteSMSError = (Phone.DeleteSMSErrorHandle)Delegate.Combine(this.m_OnPhoneDeleteSMSError, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_OnPhoneDeleteSMSError = (Phone.DeleteSMSErrorHandle)Delegate.Remove(this.m_OnPhoneDeleteSMSError, value);
            }
        }

        // Events
        public void MessageToPhoneHandler(OutboundMessage sms)
        {
            // The multicast delegate runs its subscribers one after another on the calling thread,
            // so the caller waits for all of them. If any subscriber throws, the later ones are
            // skipped and the exception reaches whoever raised the event.
            this.m_OnMessageToPhone(sms);
        }
        public void MessageToServerHandler(InboundMessage sms)
        {
            this.m_OnMessageToServer(sms);
        }
        public void ProxyStartedHandler(string message)
        {
            // No null check is needed here because the field always holds at least the no-op
            // delegate; with no client subscribed the call simply does nothing.
            this.m_OnProxyStarted(message);
        }
        public void ProxyStoppedHandler(string message)
        {
            this.m_OnProxyStopped(message);
        }
        public void ServerConnectionErrorHandler(object sender, EventArgs e)
        {
            // The original sender is forwarded rather than this wrapper, so subscribers see the
            // object that raised the error.
            this.m_OnServerConnectionError(sender, e);
        }
        public void ServerConnectedHandler(string message)
        {
            this.m_OnServerConnected(message);
        }
        public void ServerDisconnectedHandler(string message)
        {
            this.m_OnServerDisconnected(message);
        }
        public void PhoneConnectedHandler(WelmeRel.SmsProxy.Phone phone)
        {
            // The phone reaches subscribers exactly as passed in; how it crosses a remoting
            // boundary depends on the Phone type, which this class does not control.
            this.m_OnPhoneConnected(phone);
        }
        public void PhoneDisconnectedHandler(WelmeRel.SmsProxy.Phone phone)
        {
            this.m_OnPhoneDisconnected(phone);
        }
        public void PhoneSendSMSTimeOutHandler(WelmeRel.SmsProxy.Phone phone, OutboundMessage sms)
        {
            // Both the phone and the outbound message that timed out are forwarded in the same
            // order the delegate declares them.
            this.m_OnPhoneSendSMSTimeOutError(phone,sms);
        }

        public void PhoneDeleteSMSHandler(WelmeRel.SmsProxy.Phone phone, InboundMessage sms)
        {
            // This method is the only forwarder whose name differs from its event's; it feeds
            // OnPhoneDeleteSMSError with the phone and the inbound message involved.
            this.m_OnPhoneDeleteSMSError(phone, sms);
        }

        /// <summary>
        /// The remoting infrastructure calls this to obtain the object's lease. Returning null
        /// gives no lease at all, so the object lives until it is explicitly disconnected or its
        /// application domain unloads.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // The reason to not use lease-based lifetime is that the remoting class do not really know when it is time to remove it. (many clients)
            // If client do not disconnect in a correct way this can cause memory leak. Initialize lifetimeservice to null to avoid expiration
            // The objects in this class only holds event handlers to the application using this class. When the application using
            // the event registers a new object of this class we must be sure that the old sessions is initialized correctly otherwise they
            // will be linger around in memory because of the event handlers.
            m_nlog.Debug("ClientEventsWrapper: InitializeLifetimeService with value null");
            return null;
        }

        // Event objects
        private DefaultDelegate m_OnProxyStarted = delegate(string a) { };
        /// <summary>
        /// Each event field here starts with an empty anonymous delegate. Subscribers never hold a
        /// reference to that placeholder, so they cannot remove it, which keeps every field
        /// non-null and lets the forwarding methods call them directly.
        /// </summary>
        private DefaultDelegate m_OnProxyStopped = delegate(string a) { };
        private SmsProxy.OutboundMessageEvent m_OnMessageToPhone = delegate(OutboundMessage a) { };
        private SmsProxy.InboundMessageEvent m_OnMessageToServer = delegate(InboundMessage a) { };
        private EventHandler m_OnServerConnectionError = delegate(object a, EventArgs b) { };
        private DefaultDelegate m_OnServerConnected = delegate(string a) { };
        private DefaultDelegate m_OnServerDisconnected = delegate(string a) { };
        private Phone.ConnectedHandle m_OnPhoneConnected = delegate(Phone a) { };
        private Phone.DisconnectedHandle m_OnPhoneDisconnected = delegate(Phone a) { };
        private Phone.SendSMSTimeOutHandle m_OnPhoneSendSMSTimeOutError = delegate(Phone a, OutboundMessage b) { };
        private Phone.DeleteSMSErrorHandle m_OnPhoneDeleteSMSError = delegate(Phone a, InboundMessage b) { };
        /// <summary>
        /// The logger is static, so one instance is shared by every wrapper object; in this class
        /// it only records the lifetime call.
        /// </summary>
        private static Logger m_nlog = LogManager.GetCurrentClassLogger();
    }
}
