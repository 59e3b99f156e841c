/*
 * Keeps idle GateStream objects grouped by client identity so they can be handed out again.
 * StoreStream detaches a stream and puts it at the front of the list for that client's username,
 * password, host and port. GetStream takes from the same front, so the most recently stored stream
 * is reused first. Both lock the same table, so all threads share one pool.
 */
using System;
using System.Collections;
using System.Text;
using NLog;

namespace WelmeRel.Client
{
    class ConnectionPool
    {
        #region Class properties
        /// <summary>
        /// Maps each client key string to an ArrayList of idle streams, and is also the lock object
        /// for every access.
        /// </summary>
        private Hashtable m_hashTcpClient = new Hashtable();
        #endregion

        #region Public methods
        /// <summary>
        /// Returns null when nothing is pooled for this client; it passes false so no list is
        /// created, and an unknown client leaves the table unchanged.
        /// </summary>
        public GateStream GetStream(WelmeRelClient gClient)
        {
            GateStream gStream = null;
            lock (m_hashTcpClient)
            {
                ArrayList alStreamList = m_GetStreamList(gClient, false);
                if (alStreamList != null && alStreamList.Count > 0)
                {
                    gStream = (GateStream)alStreamList[0];
                    alStreamList.RemoveAt(0);
                    m_nlog.Info("Use pooled connection. # left in pool {0}", alStreamList.Count);
                }
            }
            return gStream;
        }
        public void StoreStream(WelmeRelClient gClient, GateStream pooledStream)
        {
            lock (m_hashTcpClient)
            {
                ArrayList alStreamList = m_GetStreamList(gClient, true);
                alStreamList.Insert(0, pooledStream);
                // Detach runs while the lock is still held, so no GetStream call can take this
                // stream until detaching has finished.
                pooledStream.Detach();
                m_nlog.Info("Connection pooled. # in pool {0}", alStreamList.Count);
            }
        }
        #endregion

        #region Private methods
        private ArrayList m_GetStreamList(WelmeRelClient gClient, bool bCreateIfNotExists)
        {
            string strKey = m_CreateKey(gClient);
            ArrayList alStreamList = null;
            if (m_hashTcpClient.ContainsKey(strKey))
            {
                alStreamList = (ArrayList)m_hashTcpClient[strKey];
            }
            else if (bCreateIfNotExists)
            {
                alStreamList = new ArrayList();
                m_hashTcpClient.Add(strKey, alStreamList);
            }
            return alStreamList;
        }
        private string m_CreateKey(WelmeRelClient gClient)
        {
            // Example: user "a", password "b", host "h" and port 80 give the key "a+b+h+80";
            // clients that agree on all four values share one list.
            StringBuilder sb = new StringBuilder();
            sb.Append(gClient.Username);
            sb.Append("+");
            sb.Append(gClient.Password);
            sb.Append("+");
            sb.Append(gClient.Hostname);
            sb.Append("+");
            sb.Append(gClient.Port);
            return sb.ToString();
        }
        #endregion

        private static readonly Logger m_nlog = LogManager.GetCurrentClassLogger();
    }
}
