using System;

namespace Privitix.Threading
{
    /// <summary>
    /// Exception with the message "Timeout waiting for lock."
    /// </summary>
    public class LockTimeoutException : Exception
    {
        /// <summary>
        /// The message is "Timeout waiting for lock " followed by the object's string form.
        /// </summary>
        public LockTimeoutException(object o)
            : base("Timeout waiting for lock " + o)
        {
        }

        public LockTimeoutException(string strMessage)
            : base(strMessage)
        {
        }

    }


    /// <summary>
    /// Acquire a lock on a target object, or throw a <see cref="LockTimeoutException"/>.
    /// 
    /// <para>Usage:</para>
    /// <para><c>using (TimedLock.Lock(objTarget)) { ... }</c></para>
    /// </summary>
	public struct TimedLock : IDisposable
	{
		/// <summary>
		/// Lock an object with a specified timeout, and/or specify a custom message.
        /// 
        /// <para>Usage:</para>
        /// <para><c>using (TimedLock.Lock(objTarget)) { ... }</c></para>
        /// </summary>
		/// <param name="o">Object to lock</param>
		/// <param name="iTimeout">Timeout in milliseconds. Default = 15000</param>
		/// <param name="strMessage">Custom message to the exception.</param>
		/// <returns>Instance of <see cref="TimedLock"/>, to be used within a using statement.</returns>
		/// <exception cref="LockTimeoutException">If specified timeout expires while waiting for lock.</exception>
		public static TimedLock Lock(object o, int iTimeout, string strMessage)
		{
			// The struct is only returned after TryEnter succeeds, so a using block never disposes
			// a lock that was not taken.
			TimedLock tl = new TimedLock(o);
			// Monitor.TryEnter returns false when the timeout expires; -1 waits forever and 0
			// returns at once.
			if (!System.Threading.Monitor.TryEnter(o, iTimeout))
				throw new LockTimeoutException((strMessage != null) ? strMessage : o);
			return tl;
		}

		/// <summary>
		/// Lock an object and specify a timeout in milliseconds.
        /// 
        /// <para>Usage:</para>
        /// <para><c>using (TimedLock.Lock(objTarget, iTimeout)) { ... }</c></para>
        /// </summary>
		/// <param name="o">Object to lock</param>
		/// <param name="iTimeout">Timeout in milliseconds. Default = 15000</param>
		/// <returns></returns>
		/// <exception cref="LockTimeoutException">If specified timeout expires while waiting for lock.</exception>
		public static TimedLock Lock(object o, int iTimeout)
		{
			return Lock(o, iTimeout, null);
		}

        /// <summary>
        /// Lock an object with the default timeout of 15000 milliseconds.
        /// 
        /// <para>Usage:</para>
        /// <para><c>using (TimedLock.Lock(objTarget)) { ... }</c></para>
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        /// <exception cref="LockTimeoutException">If specified timeout expires while waiting for lock.</exception>
		public static TimedLock Lock(object o)
		{
			// 15000 ms is the default for every overload that takes no timeout.
			return Lock(o, 15000, null);
		}

        /// <summary>
        /// Lock an object with given timeout and optional message if 
        /// a timeout occurs.
        /// 
        /// <para>Usage:</para>
        /// <para><c>using (TimedLock.Lock(objTarget, strMessage)) { ... }</c></para>
        /// </summary>
        /// <param name="o"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        /// <exception cref="LockTimeoutException">If specified timeout expires while waiting for lock.</exception>
		public static TimedLock Lock(object o, string strMessage)
		{
			return Lock(o, 15000, strMessage);
		}

		/// <summary>
		/// The object entered by Lock; Dispose exits the same object.
		/// </summary>
		private object target;

		private TimedLock(object o)
		{
			target = o;
		}

        #region IDisposable Members

        /// <summary>
        /// Must be called once, on the thread that took the lock; Monitor.Exit throws
        /// SynchronizationLockException if that thread does not hold it.
        /// </summary>
        public void Dispose()
        {
            System.Threading.Monitor.Exit(target);
        }

        #endregion
	}

    /// <summary>
    /// Acquire a timed reader/writer lock on a ReaderWriterLock target object.
    /// Optionally an upgraded write lock can be acquired on a reader/writer lock.
    /// Before the upgraded lock is released, the old reader lock is restored.
    /// 
    /// <para>Warning! When using Upgrade(), the caller must restore the state of the
    /// ReaderWriterLock before releasing the upgraded lock. Otherwise all acquire
    /// writer lock calls to the ReaderWriterLock passed to Upgrade() will fail.</para>
    /// 
    /// <para>Usage:</para>
    /// <para><c>using (TimedReaderWriterLock.ReaderLock(objTarget)) { ... }</c></para>
    /// </summary>
    public class TimedReaderWriterLock : IDisposable
    {
        private System.Threading.ReaderWriterLock m_rwLock;
        private bool m_bIsReaderLock;
        /// <summary>
        /// True only for instances from UpgradeToWriterLock; Dispose then downgrades with the
        /// cookie instead of releasing.
        /// </summary>
        private bool m_bUpgrade;
        /// <summary>
        /// Cookie from the upgrade, needed to restore the reader lock held before it.
        /// </summary>
        System.Threading.LockCookie m_lockCookie;

        /// <summary>
        /// Acquire reader lock and optionally specify a custom message followed by timeout.
        /// This method allows the specification of a timeout.
        /// 
        /// <para>Usage:</para>
        /// <para><c>using (TimedReaderWriterLock.ReaderLock(objTarget, iTimeout, strMessage)) { ... }</c></para>
        /// </summary>
        /// <param name="rwLock">ReaderWriterLock to acquire reader lock on</param>
        /// <param name="iTimeout">Timeout in milliseconds</param>
        /// <param name="strMessage">A custom message. Null for default message.</param>
        /// <returns>Instance of <see cref="TimedReaderWriterLock"/></returns>
        /// <exception cref="LockTimeoutException">If specified timeout expires.</exception>
        public static TimedReaderWriterLock ReaderLock(System.Threading.ReaderWriterLock rwLock, int iTimeout, string strMessage)
        {
            // Any exception while acquiring, not only the timeout, is rethrown as
            // LockTimeoutException with the message below.
            try
            {
                // ReaderWriterLock signals an expired timeout by throwing ApplicationException
                // rather than returning false, hence the try block.
                rwLock.AcquireReaderLock(iTimeout);
                return new TimedReaderWriterLock(rwLock, true);
            }
            catch (Exception)
            {
                // The generated text includes the timeout, e.g. "Reader lock timed out after 15000
                // milliseconds".
                strMessage = (strMessage != null) ? strMessage : "Reader lock timed out after " + iTimeout + " milliseconds";
                throw new LockTimeoutException(strMessage);
            }
        }

        /// <summary>
        /// Acquire reader lock with default timeout (15000ms), with an automatically generated
        /// timeout message.
        /// 
        /// <para>Usage:</para>
        /// <para><c>using (TimedReaderWriterLock.ReaderLock(objTarget)) { ... }</c></para>
        /// </summary>
        /// <param name="rwLock">ReaderWriterLock to acquire reader lock on</param>
        /// <returns>Instance of <see cref="TimedReaderWriterLock"/></returns>
        /// <exception cref="LockTimeoutException">If specified timeout expires.</exception>
        public static TimedReaderWriterLock ReaderLock(System.Threading.ReaderWriterLock rwLock)
        {
            return TimedReaderWriterLock.ReaderLock(rwLock, 15000, null);
        }

        /// <summary>
        /// Acquire reader lock with default timeout (15000ms), and a custom message if timeout expires.
        /// 
        /// <para>Usage:</para>
        /// <para><c>using (TimedReaderWriterLock.ReaderLock(objTarget, strMessage)) { ... }</c></para>
        /// </summary>
        /// <param name="rwLock">ReaderWriterLock to acquire reader lock on</param>
        /// <param name="strMessage">A custom message. Null for default message.</param>
        /// <returns>Instance of <see cref="TimedReaderWriterLock"/></returns>
        /// <exception cref="LockTimeoutException">If specified timeout expires.</exception>
        public static TimedReaderWriterLock ReaderLock(System.Threading.ReaderWriterLock rwLock, string strMessage)
        {
            return TimedReaderWriterLock.ReaderLock(rwLock, 15000, strMessage);
        }

        /// <summary>
        /// Acquire writer lock on a ReaderWriterLock, with provided timeout in milliseconds.
        /// The writer lock will be upgraded from a reader lock and restored once this lock is released,
        /// if current thread has a reader lock on the ReaderWriterLock.
        /// 
        /// <para>Usage:</para>
        /// <para><c>using (TimedReaderWriterLock.WriterLock(objTarget, iTimeout, strMessage)) { ... }</c></para>
        /// </summary>
        /// <param name="rwLock">ReaderWriterLock to acquire writer lock on</param>
        /// <param name="iTimeout">Timeout in milliseconds</param>
        /// <param name="strMessage">Custom message. Null for default message.</param>
        /// <returns>Instance of <see cref="TimedReaderWriterLock"/></returns>
        /// <exception cref="LockTimeoutException">If specified timeout expires.</exception>
        public static TimedReaderWriterLock WriterLock(System.Threading.ReaderWriterLock rwLock, int iTimeout, string strMessage)
        {
            try
            {
                // A thread already holding a reader lock is upgraded instead, and disposing the
                // result returns it to that reader lock.
                if (rwLock.IsReaderLockHeld)
                    return TimedReaderWriterLock.UpgradeToWriterLock(rwLock, iTimeout, strMessage);

                // A failed upgrade is also caught by the handler below, so with no custom message
                // it is reported with the writer lock text.
                rwLock.AcquireWriterLock(iTimeout);
                return new TimedReaderWriterLock(rwLock, false);
            }
            catch (Exception)
            {
                strMessage = (strMessage != null) ? strMessage : "Writer lock timed out after " + iTimeout + " milliseconds";
                throw new LockTimeoutException(strMessage);
            }
        }

        /// <summary>
        /// Acquire writer lock on a ReaderWriterLock, with default timeout (15000ms)
        /// and automatically generated timeout message.
        /// The writer lock will be upgraded from a reader lock and restored once this lock is released,
        /// if current thread has a reader lock on the ReaderWriterLock.
        /// 
        /// <para>Usage:</para>
        /// <para><c>using (TimedReaderWriterLock.WriterLock(objTarget)) { ... }</c></para>
        /// </summary>
        /// <param name="rwLock">ReaderWriterLock to acquire writer lock on</param>
        /// <returns>Instance of <see cref="TimedReaderWriterLock"/></returns>
        /// <exception cref="LockTimeoutException">If specified timeout expires.</exception>
        public static TimedReaderWriterLock WriterLock(System.Threading.ReaderWriterLock rwLock)
        {
            return TimedReaderWriterLock.WriterLock(rwLock, 15000, null);
        }

        /// <summary>
        /// Acquire writer lock on a ReaderWriterLock, with automatically specified
        /// timeout (15000ms) and custom message if timeout expires.
        /// The writer lock will be upgraded from a reader lock and restored once this lock is released,
        /// if current thread has a reader lock on the ReaderWriterLock.
        /// 
        /// <para>Usage:</para>
        /// <para><c>using (TimedReaderWriterLock.WriterLock(objTarget, strMessage)) { ... }</c></para>
        /// </summary>
        /// <param name="rwLock">ReaderWriterLock to acquire writer lock on</param>
        /// <param name="strMessage">Custom message. Null for default message.</param>
        /// <returns>Instance of <see cref="TimedReaderWriterLock"/></returns>
        /// <exception cref="LockTimeoutException">If specified timeout expires.</exception>
        public static TimedReaderWriterLock WriterLock(System.Threading.ReaderWriterLock rwLock, string strMessage)
        {
            return TimedReaderWriterLock.WriterLock(rwLock, 15000, strMessage);
        }

        /// <summary>
        /// Upgrade the current reader lock on a ReaderWriterLock to a writer lock.
        /// Specify timeout and a custom message.
        /// When this lock is released, the ReaderWriterLock will be restored to its previous state.
        /// 
        /// <para>Warning! The caller must restore the state of the ReaderWriterLock
        /// before releasing the upgraded lock. Otherwise all acquire writer lock calls
        /// to the ReaderWriterLock passed to Upgrade() will fail.</para>
        /// 
        /// <para>Usage:</para>
        /// <para><c>using (TimedReaderWriterLock.UpgradeToWriterLock(objTarget, iTimeout, strMessage)) { ... }</c></para>
        /// </summary>
        /// <param name="rwLock">ReaderWriterLock to acquire writer lock on</param>
        /// <param name="iTimeout">Timeout in milliseconds</param>
        /// <param name="strMessage">Custom message. Null for default message.</param>
        /// <returns></returns>
        /// <exception cref="LockTimeoutException">If specified timeout expires.</exception>
        public static TimedReaderWriterLock UpgradeToWriterLock(System.Threading.ReaderWriterLock rwLock, int iTimeout, string strMessage)
        {
            try
            {
                // While waiting, the reader lock is given up, so another writer may change the
                // guarded data before the upgrade completes.
                System.Threading.LockCookie lockCookie = rwLock.UpgradeToWriterLock(iTimeout);
                return new TimedReaderWriterLock(rwLock, lockCookie);
            }
            catch (Exception)
            {
                strMessage = (strMessage != null) ? strMessage : "Upgrade to Writer lock timed out after " + iTimeout + " milliseconds";
                throw new LockTimeoutException(strMessage);
            }
        }

        /// <summary>
        /// Upgrade the current reader lock on a ReaderWriterLock to a writer lock.
        /// Specify timeout and a custom message.
        /// When this lock is released, the ReaderWriterLock will be restored to its previous state.
        /// 
        /// <para>Warning! The caller must restore the state of the ReaderWriterLock
        /// before releasing the upgraded lock. Otherwise all acquire writer lock calls
        /// to the ReaderWriterLock passed to Upgrade() will fail.</para>
        /// 
        /// <para>Usage:</para>
        /// <para><c>using (TimedReaderWriterLock.UpgradeToWriterLock(objTarget)) { ... }</c></para>
        /// </summary>
        /// <param name="rwLock">ReaderWriterLock to acquire writer lock on</param>
        /// <returns>Instance of <see cref="TimedReaderWriterLock"/></returns>
        /// <exception cref="LockTimeoutException">If specified timeout expires.</exception>
        public static TimedReaderWriterLock UpgradeToWriterLock(System.Threading.ReaderWriterLock rwLock)
        {
            return TimedReaderWriterLock.UpgradeToWriterLock(rwLock, 15000, null);
        }

        /// <summary>
        /// Upgrade the current reader lock on a ReaderWriterLock to a writer lock.
        /// Specify custom message and use default timeout of 15000 milliseconds.
        /// When this lock is released, the ReaderWriterLock will be restored to its previous state.
        /// 
        /// <para>Warning! The caller must restore the state of the ReaderWriterLock
        /// before releasing the upgraded lock. Otherwise all acquire writer lock calls
        /// to the ReaderWriterLock passed to Upgrade() will fail.</para>
        /// 
        /// <para>Usage:</para>
        /// <para><c>using (TimedReaderWriterLock.UpgradeToWriterLock(objTarget, strMessage)) { ... }</c></para>
        /// </summary>
        /// <param name="rwLock">ReaderWriterLock to acquire writer lock on</param>
        /// <param name="strMessage">Custom message. Null for default message.</param>
        /// <returns>Instance of <see cref="TimedReaderWriterLock"/></returns>
        /// <exception cref="LockTimeoutException">If specified timeout expires.</exception>
        public static TimedReaderWriterLock UpgradeToWriterLock(System.Threading.ReaderWriterLock rwLock, string strMessage)
        {
            return TimedReaderWriterLock.UpgradeToWriterLock(rwLock, 15000, strMessage);
        }

        /// <summary>
        /// Used only for upgrades; m_bIsReaderLock stays false and Dispose does not consult it.
        /// </summary>
        private TimedReaderWriterLock(System.Threading.ReaderWriterLock rwLock, System.Threading.LockCookie lockCookie)
        {
            m_rwLock = rwLock;
            m_lockCookie = lockCookie;
            m_bUpgrade = true;
        }

        /// <summary>
        /// False means a plain writer lock taken with AcquireWriterLock.
        /// </summary>
        private TimedReaderWriterLock(System.Threading.ReaderWriterLock rwLock, bool bIsReaderLock)
        {
            m_rwLock = rwLock;
            m_bIsReaderLock = bIsReaderLock;
        }

        #region IDisposable Members

        /// <summary>
        /// Each instance releases exactly what it acquired, and must be disposed once on the
        /// acquiring thread; ReaderWriterLock throws if that thread no longer holds the lock.
        /// </summary>
        public void Dispose()
        {
            if (m_bUpgrade)
                m_rwLock.DowngradeFromWriterLock(ref m_lockCookie);
            else if (m_bIsReaderLock)
                m_rwLock.ReleaseReaderLock();
            else
                m_rwLock.ReleaseWriterLock();
        }

        #endregion
    }

}
