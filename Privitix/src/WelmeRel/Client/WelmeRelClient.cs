using System;
using NLog;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Specialized;

using Privitix.Nmea;
using Privitix.Geo;

namespace WelmeRel.Client
{
	/// <summary>
	/// Used to connect to a WelmeRel server and provide functions to send and receive TrackPoints.
	/// Most methods are non-blocking and uses events for notifications.
	/// </summary>
	public class WelmeRelClient
	{		
		//
		// ********************************************
		// *************** Delegates ******************
		// ********************************************
		//
		
		/// <summary>
		/// Used to represent the method that will handle the Error event
		/// </summary>
		/// <param name="client">Sender</param>
		/// <param name="ex">The Exception thrown</param>
		public delegate void ErrorHandle(WelmeRelClient client, Exception ex);
		
		/// <summary>
		/// Used to represent the method that will handle the Connected event
		/// </summary>
		/// <param name="client">Sender</param>
		public delegate void ConnectedHandle(WelmeRelClient client);
		
		/// <summary>
		/// Used to represent the method that will handle the Disconnected event
		/// </summary>
		/// <param name="client">Sender</param>
		public delegate void DisconnectedHandle(WelmeRelClient client);
		
		/// <summary>
		/// Used to represent the method that will handle the TrackPointSent event
		/// </summary>
		/// <param name="client">Sender</param>
		/// <param name="trackPoint">The TrackPoint that was sent</param>
		public delegate void TrackPointSentHandle(WelmeRelClient client, TrackPoint trackPoint);
		
		/// <summary>
		/// Used to represent the method that will hadle the TrackPointReceived event
		/// </summary>
		/// <param name="client">Sender</param>
		/// <param name="trackPoint">The TrackPoint that was received</param>
		/// <param name="strUsername">The username of the GPS device that generated the TrackPoint</param>
		public delegate void TrackPointReceivedHandle(WelmeRelClient client, TrackPoint trackPoint, string strUsername);
		
		//
		// ********************************************
		// *************** Private ********************
		// ********************************************
		//
		
		static NLog.Logger m_nlog = NLog.LogManager.GetCurrentClassLogger();
		
		/// <summary>
		/// The length of the read buffer
		/// </summary>
		private const int m_arrReceiveLength = 1024;
		/// <summary>
		/// Shared between this client and its GateStream: GateStream.EndRead copies the bytes it
		/// read into this array before m_ReadCallback parses it, so both buffers are 1024 bytes.
		/// </summary>
		private byte[] m_arrReceive = new byte[m_arrReceiveLength];
		
		private static bool m_bPoolEnabled = false;
		private static ConnectionPool m_pool = null;
		
		/// <summary>
		/// Get and set if the client should use the connection pool for managing connections. 
		/// Connection pooling will reduce server and client load by re-using connections.
		/// Connection pooling is only enabled at the creation of the client.
		/// </summary>
		public static bool ConnectionPoolEnabled
		{
			get { return m_bPoolEnabled; }
			set { m_bPoolEnabled = value; }
		}
		
		// Pool is retrived similar to a singleton by multiple instances of this class.
		// Pool is lazy created. Will only be created if ConnectionPoolEnabled are true.
		private static ConnectionPool Pool
		{
			get
			{
				// Only the first pool created is stored, so two threads reading Pool at the same
				// moment share one pool. Turning ConnectionPoolEnabled off later does
				// not clear an existing pool, but the getter returns null while no pool has been
				// created.
				if (ConnectionPoolEnabled && m_pool == null)
				{
					Interlocked.CompareExchange(ref m_pool, new ConnectionPool(), null);
				}
				return m_pool;
			}
		}
		
		private enum ClientMode
		{
			NotSet,
			Connected,
			Error,
			Disconnected,
			ReadData,
			WriteData
		}
		
		private string m_strDomain = null;
		private string m_strUsername = null;
		private string m_strPassword = null;
		private string m_strHostname = null;
		private int m_iPort = 0;
		private IPEndPoint m_epBind = null;
		private GateStream m_gateStream = null;
		
		// oLock is used for late shutdown (race) of tcpClient on error,
		// socket could throw exceptions if race occurs
		// can probably be handled better
		protected readonly object oLock = new object();
		
		private int m_iConnectTimeout = 30000;
		private Parser m_parser = new Parser();
		/// <summary>
		/// Decides whether m_Connect rethrows an exception to the caller or only reports it through
		/// the Error event.
		/// </summary>
		private bool m_bIsConnectAsync = false;
		
		private bool m_bConnecting = false;
		/// <summary>
		/// Set by the timer thread and read by the connecting thread after m_evConnect is
		/// signalled; the event signal is what orders the two.
		/// </summary>
		private bool m_bConnectTimeout = false;
		private ManualResetEvent m_evConnect = new ManualResetEvent(false);
		
		// mode the client is running
		private ClientMode m_clientMode = ClientMode.NotSet;
		
		private ManualResetEvent m_evDisconnect = new ManualResetEvent(false);

		private FRERR m_frerr = null;
		private FRSES m_frses = null;
		
		// stores last position for each user
		private ListDictionary m_listTrackPoints = new ListDictionary();
		
		// stores usernames as keys
		private ListDictionary m_listUsernames = new ListDictionary();
		
		// indicate that OnError is being executed
		private bool m_bOnErrorExecuting = false;
		
		// indicate that Disconnect was called by user
		private bool m_bDisconnectCalled = false;
		
		// holds username of buddy when requesting single buddy positions
		private string m_strBuddyUsername = null;
		
		//
		// ********************************************
		// *************** Public *********************
		// ********************************************
		//
		
		/// <summary>
		/// Constructor for explicitly binding client to use a specified client IP and port
		/// </summary>
		/// <param name="epBind">The IP and port to bind</param>
		/// <param name="strHostname">The server hostname/IP to connect to.</param>
		/// <param name="iHostPort">The server Port to connect to.</param>
		public WelmeRelClient(IPEndPoint epBind, string strHostname, int iHostPort)
		{
			m_epBind = epBind;
			m_strHostname = strHostname;
			m_iPort = iHostPort;
		}

		/// <summary>
		/// Constructor to be used if connecting through a specified server
		/// </summary>
		/// <param name="strHostname">The server hostname/IP to connect to.</param>
		/// <param name="iPort">The server Port to connect to.</param>
		public WelmeRelClient(string strHostname, int iPort)
		{
			m_strHostname = strHostname;
			m_iPort = iPort;
		}
		
		/// <summary>
		/// Default constructor, thats connects to the default online server on port 30175.
		/// Is the same as using constructor WelmeRelClient(string, int) with the default online host and port 30175
		/// </summary>
		public WelmeRelClient()
		{
			m_strHostname = "online.tracking.example";
			m_iPort = 30175;
		}
		
		/// <summary>
		/// Get or set the time in milliseconds to wait for a response from the server when connecting.
		/// </summary>
		public int ConnectTimeout
		{
			get
			{
				return m_iConnectTimeout;
			}
			set
			{
				m_iConnectTimeout = value;
			}
		}
		
		/// <summary>
		/// Connect to WelmeRel server, blocking. Results are also available via events.
		/// Throws exception if something goes wrong 
		/// </summary>
		/// <param name="strUsername">The username to login as</param>
		/// <param name="strPassword">The password associated with the username</param>
		public virtual void Connect(string strUsername, string strPassword)
		{
			Connect(null, strUsername, strPassword);
		}
		
		/// <summary>
		/// Connect to WelmeRel server, blocking. Results are also available via events.
		/// Throws exception if something goes wrong 
		/// </summary>
		/// <param name="strDomain">The domain the username and password are associated with. 
		/// In some cases this must be set to null if it isn't enabled at the server</param>
		/// <param name="strUsername">The username to login as</param>
		/// <param name="strPassword">The password associated with the username</param>
		public virtual void Connect(string strDomain, string strUsername, string strPassword)
		{
			m_ConnectSetup(strDomain, strUsername, strPassword, false);			
			
			m_Connect(null);
		}

		/// <summary>
		/// Connects to a WelmeRel server anonymously. Used to send TrackPoints only. 
		/// Blocking. Results are also available via events.
		/// Throws exception if something goes wrong 
		/// </summary>
		public virtual void Connect()
		{
			// Calling this while already connected does nothing and raises no event.
			if (!IsConnected)
			{
				try
				{
					m_ConnectSetup(null, null, null, false);
					
					// connect
					m_ConnectTcpClient();
					
					// no FRSES
					m_frses = new FRSES("dummy");
					
					// anonymous connect 
					m_clientMode = ClientMode.Connected;
					
					OnConnected();
				}
				catch (Exception ex)
				{
					m_bConnecting = false;
					m_ClearSession();
					// wrap exception in GateConnectException
					throw new GateConnectException("Could not connect to server", ex);
				}	
			}
		}
		
		/// <summary>
		/// Connect to WelmeRel server, non-blocking. Results are available via events.
		/// Throws exception if something goes wrong 
		/// </summary>
		/// <param name="strUsername">The username to login as</param>
		/// <param name="strPassword">The password associated with the username</param>
		public virtual void ConnectAsync(string strUsername, string strPassword)
		{
			ConnectAsync(null, strUsername, strPassword);
		}
		
		/// <summary>
		/// Connect to WelmeRel server, non-blocking. Results are available via events.
		/// Throws exception if something goes wrong 
		/// </summary>
		/// <param name="strDomain">The domain the username and password are associated with. 
		/// In some cases this must be set to null if it isn't enabled at the server</param>
		/// <param name="strUsername">The username to login as</param>
		/// <param name="strPassword">The password associated with the username</param>
		public virtual void ConnectAsync(string strDomain, string strUsername, string strPassword)
		{
			m_ConnectSetup(strDomain, strUsername, strPassword, true);
			
			// m_ConnectSetup runs on the calling thread first, so "already logged in" is still
			// thrown synchronously; only the network part runs on the thread pool.
			ThreadPool.QueueUserWorkItem(new WaitCallback(m_Connect));						
		}
		
		private void m_ConnectSetup(string strDomain, string strUsername, string strPassword, bool bIsAsync)
		{
			m_nlog.Debug("m_ConnectSetup() Enter");
			// Only a session that has completed counts here; a second Connect while a first is
			// still connecting is not rejected.
			if (IsConnected)
			{
				throw new InvalidOperationException("Client is already logged into server");
			}
			
			m_strDomain = strDomain;
			m_strUsername = strUsername;
			m_strPassword = strPassword;
			
			// Both events must be reset before any read can start; otherwise a signal left over
			// from an earlier session would end the wait in m_Connect at once.
			m_evConnect.Reset();
			m_evDisconnect.Reset();
			m_bIsConnectAsync = bIsAsync;
			m_bConnecting = true;
			m_bDisconnectCalled = false;
			
			m_clientMode = ClientMode.NotSet;
			
			// m_listTrackPoints also guards m_listUsernames everywhere, so both are cleared under
			// the one lock.
			lock(m_listTrackPoints)
			{
				m_listTrackPoints.Clear();
				m_listUsernames.Clear();
			}			
		}
		
		/// <summary>
		/// Sends client authentication to server
		/// </summary>
		/// <param name="objState">Not used</param>
		private void m_Connect(object objState)
		{
			try
			{
				m_nlog.Info("Try connect {0}", this);
				// The loop runs once more only when a pooled connection turns out to be dead
				// (timeout or disconnect); a fresh socket that fails always throws, so the loop
				// ends.
				do
				{
					bool bShouldConnect = true;
					bool bShouldContinue = false;
					
					lock(oLock)
					{
						// make sure we should still connect
						bShouldConnect = m_bConnecting;
						// Disconnect clears m_bConnecting under oLock; checking it under the same
						// lock means no socket is opened after Disconnect has run, and a blocking
						// Disconnect is released through m_evDisconnect.
						if (!bShouldConnect)
						{
							// client was disconnected while trying to connect
							m_evDisconnect.Set();
						}
						else
						{
							FRLIN frlin = new FRLIN(m_strDomain, m_strUsername, m_strPassword);
							byte[] arrSend = frlin.ToByteArray();
							
							// connect
							m_ConnectTcpClient();

							// try write login sentence
							try
							{
								m_nlog.Debug("Send: login {0}", m_strUsername);
								m_gateStream.Write(arrSend, 0, arrSend.Length);
							}
							catch (Exception)
							{
								// a connection from the pool may already be closed by the server,
								// the missing response is handled below and the next connection is tried
								if (!m_gateStream.Reused)
								{
									throw;
								}
							}
							
							bShouldContinue = true;
						}
					}
					
					if (bShouldContinue)
					{                   
						// start timeout timer
                        m_bConnectTimeout = false;
						// Single-shot timer: the period is Infinite, so m_connectTimeout fires at
						// most once, after m_iConnectTimeout ms (30000 by default).
						Timer timerConnect = new Timer(new TimerCallback(m_connectTimeout), null, m_iConnectTimeout, System.Threading.Timeout.Infinite);
						
						// wait until welmerel server give us an answer
						m_evConnect.WaitOne();
						
						// disable timer
						timerConnect.Dispose();                        
                        
						if (m_bConnectTimeout)
						{
							m_nlog.Debug("Timeout");
							if (m_gateStream.Reused)
							{
								m_nlog.Info("No response from server, will try next in pool or new socket");
								// The dropped stream's pending read must not reach this client.
								m_gateStream.Detach();
								m_gateStream.Close();
								// Resets the connect state for another attempt. The mode is then
								// forced to Disconnected because m_ConnectSetup sets it to NotSet,
								// and the do-while condition needs Disconnected to try again.
								m_ConnectSetup(m_strDomain, m_strUsername, m_strPassword, m_bIsConnectAsync);
								m_clientMode = ClientMode.Disconnected;
							}
							else
								// no response from welmerel server
								throw new GateNoResponseException("No response from server. Timeout.");
						}
						else if (m_clientMode == ClientMode.Error)
						{
							m_nlog.Debug("Error");
							// authentication failed
							throw new GateAuthenticationException(m_frerr.Message);
						}
						else if (m_clientMode == ClientMode.Disconnected)
						{
							m_nlog.Debug("Disconnected");
							if (m_gateStream.Reused)
							{
								m_nlog.Info("Socket from pool was bad, will try next in pool or new socket");
								m_gateStream.Close();
								m_ConnectSetup(m_strDomain, m_strUsername, m_strPassword, m_bIsConnectAsync);
								m_clientMode = ClientMode.Disconnected;
							}
							else
								// server forcuflly disconnected client
								throw new GateDisconnectedException("Server disconnected");
						}
						else if (m_clientMode == ClientMode.Connected)
						{
							m_nlog.Debug("Connected");
							// authentication was successful
							m_bConnecting = false;
							OnConnected();
						}
						else
							throw new InvalidOperationException(string.Format("Unknown connection state - {0}", m_clientMode));
					}
				} while (m_clientMode == ClientMode.Disconnected && m_gateStream.Reused);
			}
			catch (Exception ex)
			{
				m_bConnecting = false;
				
				// When the user disconnected while connecting, the failure is expected and no
				// Error event is raised.
				if (!m_bDisconnectCalled)
				{
					m_nlog.WarnException(ex.GetType().ToString(), ex);
					OnError(ex);
				}				
				
				m_ClearSession();
				
				// A refused or failed login leaves no connection open.
				lock(oLock)
				{
					if (m_gateStream != null)
					{
						m_gateStream.Close();
					}
				}
				
				// make sure everything is shutdown
				m_evDisconnect.Set();
				
				// rethrow exception if connect was called synchronously
				if (!m_bIsConnectAsync && !m_bDisconnectCalled)
				{
					// "throw ex" resets the stack trace of the original exception.
					throw ex;
				}
			}			
		}
		
		/// <summary>
		/// Executed when connection was not established with welmerel client within connect timeout
		/// </summary>
		/// <param name="state">Not used</param>
		private void m_connectTimeout(object state)
		{
			m_nlog.Debug("m_connectTimeout()");
			m_bConnectTimeout = true;
			m_evConnect.Set();
		}
		
		/// <summary>
		/// Used to connect using a TcpClient.
		/// </summary>
		private void m_ConnectTcpClient()
		{
			m_nlog.Debug("m_ConnectTcpClient() Enter");
			bool bReuseFailed = false;
			// Repeats only while BeginRead fails on a pooled stream; the pool is then asked again,
			// and once it returns null a new socket is opened.
			do
			{
				m_gateStream = null;
				if (UsePoolForConnection)
				{
					// Pool.GetStream may return null when no stored connection fits this client.
					m_gateStream = Pool.GetStream(this);
				}
				
				// if no connection was retived from pool, create new connection
				if (m_gateStream == null)
				{
					TcpClient tcpClient = null;
					NetworkStream stream = null;
					
					// check if we should use a specific client IP and port for exhanging data between server
					if (m_epBind != null)
					{
						tcpClient = new TcpClient(m_epBind);
					}
					else
					{
						tcpClient = new TcpClient();
					}
					
					// connect to server
					try
					{
						tcpClient.Connect(m_strHostname, m_iPort);
					}
					catch (Exception)
					{
						tcpClient.Close();
						throw;
					}

					// get the stream
					stream = tcpClient.GetStream();
					
					// store the network stream and tcp client
					m_gateStream = new GateStream(stream, tcpClient);
				}
                try
                {
				    // read async.
				    // parsing is done in callbackmethod.
				    m_gateStream.BeginRead(m_arrReceive, 0, m_arrReceive.Length, new AsyncCallback(m_ReadCallback), null);
                    break;
                }
                catch (Exception)
                {
                    if (m_gateStream.Reused)
                    {
                        bReuseFailed = true;
                    }
                    else
                        throw;
                }

			} while (bReuseFailed);
		}
		
		/// <summary>
		/// Occurs when the client successfully has logged into the WelmeRel server
		/// </summary>
		public event ConnectedHandle Connected;
		
		/// <summary>
		/// Raises the Connected event
		/// </summary>
		protected virtual void OnConnected()
		{
			if (this.Connected != null)
			{
				this.Connected(this);
			}		
		}
		
		/// <summary>
		/// Returns true if client is connected to WelmeRel server
		/// </summary>
		public virtual bool IsConnected
		{
			get
			{
				// Connection state is defined only by having a session sentence, whatever the
				// socket is doing.
				return m_frses != null;
			}
		}		

		/// <summary>
		/// Occurs when a exception is thrown, most often because of lost connection
		/// </summary>
		public event ErrorHandle Error;
		
		/// <summary>
		/// Raised when a exception is thrown
		/// </summary>
		/// <param name="ex"></param>
		protected virtual void OnError(Exception ex)
		{
			// m_Disconnect reads this flag so that a Disconnect called from an Error handler does
			// not block on m_evDisconnect, which would only be set after that handler returns.
			m_bOnErrorExecuting = true;
			if (Error != null)
			{
				Error(this, ex);
			}		
			m_bOnErrorExecuting = false;
		}
		
		/// <summary>
		/// Disconnects client from server
		/// </summary>
		public virtual void Disconnect()
		{
			// Does nothing when neither connecting nor connected, so calling it twice is harmless.
			if (m_bConnecting || IsConnected)
			{
				m_bDisconnectCalled = true;
				m_Disconnect(null);
			}
		}
		
		/// <summary>
		/// Disconnects client from server, non-blocking
		/// </summary>
		public virtual void DisconnectAsync()
		{
			if (m_bConnecting || IsConnected)
			{
				m_bDisconnectCalled = true;
				ThreadPool.QueueUserWorkItem(new WaitCallback(m_Disconnect));
			}
		}
		
		private void m_Disconnect(object obj)
		{
			lock(oLock)
			{
				// must set m_bConnecting so that client do
				// not timeout after the connection is shutdown
				m_bConnecting = false;
				
				if (m_gateStream != null)
				{
					m_gateStream.Flush();
					
					if (UsePoolForConnection)
					{
						// if pool, store in pool, don't close stream
						Pool.StoreStream(this, m_gateStream);
						m_ClearSession();
						
						// raise event directly, because no BeginRead called in m_ReadCallback
						OnDisconnected();
					}
					else
					{
						// Closing the stream makes the pending read fail, and m_ReadCallback then
						// clears the session, raises Disconnected and sets m_evDisconnect.
						m_gateStream.Close();
					}
				}
			}
			if (!UsePoolForConnection)
			{
				// if disconnect was called due to a error event, do not pause execution
				if (m_bOnErrorExecuting)
				{
					return;
				}
				
				// make sure everything is shutdown
				m_evDisconnect.WaitOne();
			}
		}
		
		private void m_ClearSession()
		{
			// Clearing m_frses is what makes IsConnected false.
			m_frses = null;
			m_frerr = null;
			m_clientMode = ClientMode.Disconnected;
		}

		/// <summary>
		/// Occurs when disconnected from server
		/// </summary>
		public event DisconnectedHandle Disconnected;
		
		/// <summary>
		/// Raises the Disconnected event
		/// </summary>
		protected virtual void OnDisconnected()
		{
			if (this.Disconnected != null)
			{
				this.Disconnected(this);
			}		
		}
		
		/// <summary>
		/// Send a TrackPoint to WelmeRel server
		/// </summary>
		/// <param name="trackPoint">The Track Point to send</param>
		public virtual void SendTrackPoint(TrackPoint trackPoint)
		{
			m_SendTrackPoint(trackPoint, false);
		}
		
		/// <summary>
		/// Send a track point to server, non-blocking
		/// </summary>
		/// <param name="trackPoint">The TrackPoint to send</param>
		public virtual void SendTrackPointAsync(TrackPoint trackPoint)
		{
			ThreadPool.QueueUserWorkItem(delegate(object objTrackPoint) { m_SendTrackPoint(objTrackPoint, true); }, trackPoint);
		}
		
		private void m_SendTrackPoint(object objTrackPoint, bool bAsync)
		{
			try
			{
                m_nlog.Info("TrackPoint {0}, Connection {1}", objTrackPoint, this);

				byte[] arrSend = null;
				
				// start writing
				if (m_clientMode == ClientMode.Connected)
				{
					FRWDT frwdt = new FRWDT("NMEA");
					arrSend = frwdt.ToByteArray();
					
					lock(oLock)
					{
						m_gateStream.Write(arrSend, 0, arrSend.Length);
					}
					
					m_clientMode = ClientMode.WriteData;
				}
				
				// check if we can send
				m_CheckClientMode(ClientMode.WriteData);
				
				// send trackpoint
                RMC rmc = new RMC((TrackPoint)objTrackPoint);

                arrSend = rmc.ToByteArray();
                lock (oLock)
                {
                    m_gateStream.Write(arrSend, 0, arrSend.Length);
                }
				OnTrackPointSent((TrackPoint)objTrackPoint);
			}
			catch (Exception ex)
			{
                m_nlog.ErrorException(ex.GetType().ToString(), ex);

				// sent async, disconnect if error
				if (bAsync)
				{
					OnError(ex);
					Disconnect();
				}
				else
				{
					throw;
				}
			}
		}
		
		/// <summary>
		/// Occurs when a TrackPoint has been sent to WelmeRel server
		/// </summary>
		public event TrackPointSentHandle TrackPointSent;
		
		/// <summary>
		/// Raises the TrackPointSent event
		/// </summary>
		/// <param name="trackPoint">The trackpoint that was sent</param>
		protected virtual void OnTrackPointSent(TrackPoint trackPoint)
		{
			if (this.TrackPointSent != null)
			{
				this.TrackPointSent(this, trackPoint);
			}		
		}

		/// <summary>
		/// Requests the last known position for a buddy with a specified interval,
		/// non-blocking. Last known positions are automatically sent from WelmeRel server with the specified intervall.
		/// Events are raised when positions are received.
		/// </summary>
		/// <param name="strUsername">Buddy username</param>
		/// <param name="dblInterval">Interval in minutes</param>
		public virtual void RequestTrackPoints(string strUsername, double dblInterval)
		{
			m_strBuddyUsername = strUsername;
			m_RequestTrackPoints(strUsername, dblInterval);
		}
		
		/// <summary>
		/// Requests the last known positions for all buddies connected to the logged in username, 
		/// non-blocking. Last known positions are automatically sent from WelmeRel server with the specified intervall.
		/// Events are raised when positions are received.
		/// </summary>
		/// <param name="dblInterval">Interval in minutes</param>
		public virtual void RequestBuddyListTrackPoints(double dblInterval)
		{
			m_RequestTrackPoints("_buddies", dblInterval);
		}
		
		/// <summary>
		/// Used to request the last point from one client
		/// </summary>
		/// <param name="strUsername">The username of the client to get positions from</param>
		/// <param name="dblInterval">Update interval</param>
		private void m_RequestTrackPoints(string strUsername, double dblInterval)
		{
			m_nlog.Info("strUsername = {0}, dblInterval = {1}", strUsername, dblInterval);
			// A session allows one request only: ReadData requires a reconnect and WriteData means
			// the session is already sending.
			if (m_clientMode == ClientMode.WriteData)
			{
				throw new InvalidOperationException("Cannot send and receive data in same WelmeRelClient instance");
			}
			else if (m_clientMode == ClientMode.ReadData)
			{
				throw new InvalidOperationException("You must reconnect before a new request can be made");
			}
			else if (m_clientMode == ClientMode.Connected)
			{
				// The mode is switched before the write, so incoming RMC and FRPOS sentences are
				// handled as positions even if they arrive quickly.
				m_clientMode = ClientMode.ReadData;
				FRRDT frrdt = new FRRDT(strUsername, dblInterval);
				byte[] arrSend = frrdt.ToByteArray();
				
				lock(oLock)
				{
					m_gateStream.Write(arrSend, 0, arrSend.Length);
				}
			}
			else
			{
				throw new InvalidOperationException("Client not connected to server");
			}			
		}
		
		/// <summary>
		/// Gets the last known track point of a specified username
		/// </summary>
		/// <param name="strUsername">The username of the GPS device</param>
		/// <returns>The Track Point, or null if no Track Point has been recieved for the device</returns>
		public virtual TrackPoint GetLastTrackPoint(string strUsername)
		{
			TrackPoint tp = null;
			
			lock(m_listTrackPoints)
			{				
				// Keys are stored in lower case, so the lookup ignores case; a null username
				// throws NullReferenceException.
				tp = (TrackPoint)m_listTrackPoints[strUsername.ToLower()];
			}
			
			return tp;
		}
		
		/// <summary>
		/// Occurs when a Track Point is received
		/// </summary>
		public event TrackPointReceivedHandle TrackPointReceived;
		
		/// <summary>
		/// Raises the TrackPointReceived event
		/// </summary>
		/// <param name="trackPoint">The Track Point being received</param>
		/// <param name="strUsername">The username of the device the Track Points came from</param>
		protected virtual void OnTrackPointReceived(TrackPoint trackPoint, string strUsername)
		{
			if (this.TrackPointReceived != null)
			{
				this.TrackPointReceived(this, trackPoint, strUsername);
			}		
		}
		
		/// <summary>
		/// Gets a list of all the received username
		/// </summary>
		public virtual string[] ReceiveUsernameList
		{
			get
			{
				string[] arrUsernames = null;				
				
				// This lock guards both lists, matching m_ProcessSentence.
				lock(m_listTrackPoints)
				{
					arrUsernames = new string[m_listUsernames.Count];
					
					int iCount = 0;
					// Holds the usernames as first received, unlike the lower-case keys of
					// m_listTrackPoints.
					foreach (string strUsername in m_listUsernames.Keys)
					{
						arrUsernames[iCount++] = strUsername;
					}
				}
				
				return arrUsernames;
			}
		}
		
        
		/// <summary>
		/// Used to send a NMEA sentence that is defined outside of the WelmeRel project
		/// </summary>
		/// <param name="sentence">The sentence to send</param>
		protected virtual void SendCustomSentence(Sentence sentence)
		{
            m_nlog.Debug("SendCustomSentence {0}", sentence);
			if (!IsConnected)
			{
				throw new GateConnectException("Client not connected to server");
			}
			
			byte[] arrSend;
			
			lock(oLock)
			{
				arrSend = sentence.ToByteArray();
				m_gateStream.Write(arrSend, 0, arrSend.Length);
			}
		}
		
		/// <summary>
		/// Called when a Custom NMEA sentence is received from the WelmeRel Server
		/// </summary>
		/// <param name="sentence">The NMEA sentence</param>
		protected virtual void OnCustomNmeaDataReceived(Sentence sentence)
		{			
		}
		
		private void m_CheckClientMode(ClientMode modeExpected)
		{
			// Modes that need a session all require IsConnected first.
			if (modeExpected == ClientMode.Connected || modeExpected == ClientMode.ReadData || modeExpected == ClientMode.WriteData)
			{
				if (!IsConnected)
				{
					throw new InvalidOperationException("Client is not connected to server");
				}
			}
			
			if (modeExpected == ClientMode.ReadData && m_clientMode != ClientMode.ReadData)
			{
				throw new InvalidOperationException("Cannot send and receive data in same WelmeRelClient instance");
			}
			
			if (modeExpected == ClientMode.WriteData && m_clientMode != ClientMode.WriteData)
			{
				throw new InvalidOperationException("Cannot send and receive data in same WelmeRelClient instance");
			}
		}

		/// <summary>
		/// Returns a string that represents the object
		/// </summary>
		/// <returns>A string that represents the object</returns>
		public override string ToString()
		{
			if (m_strUsername != null && m_strHostname != null)
			{
				// The port is shown only when it is not the default 30175, e.g. "user@host:4000".
				return m_strUsername + "@" + m_strHostname + (m_iPort != 30175 ? ":" + m_iPort : "");
			}
			else if (m_strUsername != null)
			{
				return m_strUsername + "@WelmeRelClient";
			}
			else
			{
				return base.ToString();
			}
		}
		
		/// <summary>
		/// Gets the username the client is / was logged in as
		/// </summary>
		public virtual string Username
		{
			get
			{
				return m_strUsername;
			}
		}
		
		/// <summary>
		/// Gets the password the client is / was logged in with
		/// </summary>
		internal string Password
		{
			get
			{
				return m_strPassword;
			}
		}
		
		/// <summary>
		/// Gets the hostname the client is / was connected to
		/// </summary>
		public string Hostname
		{
			get
			{
				return m_strHostname;
			}
		}
		
		/// <summary>
		/// Gets the port the client is / was connected to
		/// </summary>
		public int Port
		{
			get
			{
				return m_iPort;
			}
		}
		
		/// <summary>
		/// Returns true if connections should be fetched from / sent to a pool or false if client should always create new connection
		/// </summary>
		protected bool UsePoolForConnection
		{
			get
			{
				// Pooling needs a username to match connections, so anonymous or bound-endpoint
				// clients always use their own socket.
				return ConnectionPoolEnabled && m_epBind == null && !String.IsNullOrEmpty(m_strUsername);
			}
		}
		
		protected bool ConnectionReused
		{
			get
			{
				return m_gateStream != null && m_gateStream.Reused;
			}
		}

        
		/// <summary>
		/// Method to be executed when new data is available on network stream.
		/// The data will be read and parsed and the appropriate  callback methods will be called.
		/// </summary>
		/// <param name="asyncResult">The AsyncResult that contains the network stream</param>
		private void m_ReadCallback(IAsyncResult asyncResult)
		{
			try
			{	
				// read incomming data and notify user
				int iLength = 0;
				
				lock(oLock)
				{
					// Under oLock so the read does not run into a Close from m_Disconnect on
					// another thread.
					iLength = m_gateStream.EndRead(asyncResult);
				}
				
				// if no bytes, server closed descriptor
				if (iLength == 0)
				{
					// A zero-length read means the server closed the connection; throwing sends it
					// through the same cleanup as a socket error.
					throw new ObjectDisposedException("Server closed connection " + m_strHostname);
				}
				
				// write into parser object
				m_parser.Write(m_arrReceive, 0, iLength);
				
				// read sentence
				Sentence sentence = null;
				// The parser may hold partial sentences between reads, so a read can produce zero
				// or more whole sentences.
				while ((sentence = m_parser.NextSentence()) != null)
				{
					m_ProcessSentence(sentence);
				}

				// double buffering for performance
				lock(oLock)
				{
					m_gateStream.BeginRead(m_arrReceive, 0, m_arrReceive.Length, new AsyncCallback(m_ReadCallback), null);
				}
			}
			catch(Exception ex)
			{
				// If the session was never set up, the failure happened during login and is handed
				// to m_Connect through m_evConnect instead of being raised as a disconnect.
				if (IsConnected)
				{				
					if (!m_bDisconnectCalled)
					{
						// socket error, connection is most likely broken
						m_nlog.WarnException(ex.GetType().ToString(), ex);
						OnError(ex);
					}
					
					m_ClearSession();
					OnDisconnected();
						
					// execution of m_Disconnect could have begun before the disconnect event in the client
					// the event could be raised long after m_Disconnect has been executed if
					// user is in a blocking call to Disconnect
					m_evDisconnect.Set();
				}
				else
				{
					// m_Connect sees Disconnected and either tries the next pooled connection or
					// throws GateDisconnectedException.
					m_clientMode = ClientMode.Disconnected;
					
					// lost connection while connecting
					m_evConnect.Set();
				}
			}
		}
		
		private void m_ProcessSentence(Sentence sentence)
		{
            m_nlog.Debug("Received: {0}, m_clientMode = {1}", sentence, m_clientMode);

			if (!IsConnected)
			{
				// Before login any sentence other than FRSES or FRERR is ignored.
				if (FRSES.IsFRSES(sentence))
				{
					m_frses = new FRSES(sentence);
					// GateStream keeps only the first FRSES, so a pooled connection holds on to
					// the session of its first login.
					m_gateStream.FRSES = m_frses;
					m_clientMode = ClientMode.Connected;
					m_evConnect.Set();
				}
                else if (FRERR.IsFRERR(sentence))
                {
                    m_frerr = new FRERR(sentence);
                    m_clientMode = ClientMode.Error;
                    m_evConnect.Set();
                }
			}
			else
			{
				if (m_clientMode == ClientMode.Connected)
				{
					OnCustomNmeaDataReceived(sentence);
				}
				else if (m_clientMode == ClientMode.ReadData)
				{
					TrackPoint tp = null;
					string strUsername = null;

                    if (RMC.IsRMC(sentence) && m_strBuddyUsername != null)
                    {
                        RMC rmc = new RMC(sentence);
                        tp = new TrackPoint(rmc.Position, rmc.Velocity, rmc.UTC);
                        // RMC carries no username; it is taken to come from the buddy named in
                        // RequestTrackPoints. With no buddy named (after only
                        // RequestBuddyListTrackPoints) it goes on like other sentences.
                        strUsername = m_strBuddyUsername;
                    }
                    else if (FRPOS.IsFRPOS(sentence))
                    {
                        FRPOS frpos = new FRPOS(sentence);
                        tp = new TrackPoint(frpos.Position, frpos.Velocity, frpos.UTC);
                        strUsername = frpos.Username;
                    }
                    else
                    {
                        OnCustomNmeaDataReceived(sentence);
                    }
					
					if (tp != null)
					{
						// store last position for each username
						lock(m_listTrackPoints)
						{
							string s = strUsername.ToLower();
							// Remove before Add because ListDictionary.Add throws on an existing
							// key; this keeps only the latest position per user.
							m_listTrackPoints.Remove(s);
							m_listTrackPoints.Add(s, tp);
							
							// Checked with the name's original case, so names that differ only in
							// case each get an entry here while sharing one position.
							if (!m_listUsernames.Contains(strUsername))
							{
								m_listUsernames.Add(strUsername, null);
							}
						}
						
						OnTrackPointReceived(tp, strUsername);
                        m_nlog.Info("TrackPoint received {0}, {1}", this, tp);
					}
				}
			}
		}

	}//class WelmeRelClient
}//namespace WelmeRel.Client
