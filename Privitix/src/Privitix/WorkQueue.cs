/*
 * Runs queued IWork items on thread-pool threads, with no more than a set number running at once.
 * EnqueueWork adds an item and, when no dispatcher is active, starts m_ProcessWorks
 * asynchronously. That loop hands items to m_ExecuteWork until the queue is empty, polling every
 * 50 ms while the limit is reached. Each m_ExecuteWork raises BeginExecute, runs the work, raises
 * Failure if it throws and EndExecute in every case, then frees its slot. m_bWorking, guarded by
 * sync, keeps a second dispatcher from starting while one runs.
 */
using System;
using System.Collections.Generic;

using System.Threading;
using NLog;

namespace Privitix
{
    public class WorkQueue
    {
        /// <summary>
        /// Shared by enqueuing threads and the dispatcher; Enqueue and Dequeue are done while
        /// holding a lock on this queue.
        /// </summary>
        Queue<IWork> m_WorkQueue = new Queue<IWork>();

        delegate void AsyncMethodInvoker(object o);

        /// <summary>
        /// Instance returned by GetWorkQueue, with the default limit of 4.
        /// </summary>
        private static WorkQueue m_WorkQueueSingleton = new WorkQueue();

        /// <summary>
        /// Limit on concurrent work items; m_iCurrentThreadCount is raised by the dispatcher before
        /// queuing an item and lowered when that item finishes, both through Interlocked.
        /// </summary>
        int m_iMaxThreadCount = 4;
        int m_iCurrentThreadCount = 0;

        /// <summary>
        /// True while a dispatcher is running or scheduled; written only under sync.
        /// </summary>
        volatile bool m_bWorking = false;

        private object sync = new object();

        private Logger m_nlog = LogManager.GetCurrentClassLogger();

        public static WorkQueue GetWorkQueue()
        {
            return m_WorkQueueSingleton;
        }

        public WorkQueue(int iMaxThreads)
        {
            // No range check: with 0 or less the dispatcher never hands out work and keeps polling
            // while items wait.
            m_iMaxThreadCount = iMaxThreads;
        }

        public WorkQueue() : this(4)
        {
        }

        public static void ClearSingleton()
        {
            // References already taken to the old instance keep its queue and event subscribers;
            // the new one starts empty.
            m_WorkQueueSingleton = new WorkQueue();
        }

        public void EnqueueWork(IWork context)
        {
            try
            {
                lock (m_WorkQueue)
                {
                    m_WorkQueue.Enqueue(context);
                }

                // The item is queued before this check, so either this call sees m_bWorking false
                // and starts a dispatcher, or the finishing dispatcher's recheck under sync sees
                // the item and restarts.
                lock (sync)
                {
                    if (!m_bWorking)
                    {
                        m_bWorking = true;
                        AsyncMethodInvoker invoker =
                                new AsyncMethodInvoker(m_ProcessWorks);
                        invoker.BeginInvoke(null, null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller is not told the item may not
                // have been queued.
                m_nlog.ErrorException(ex.GetType().ToString(), ex);
                m_nlog.Error("Error EnqueueWork");
            }
        }

        /// <param name="sender">work</param>
        /// <param name="context"></param>
        public delegate void ExecuteHandler(object sender, IWork context);

        /// <summary>
        /// Handlers run on the pool thread executing the work, with this queue as sender.
        /// </summary>
        public event ExecuteHandler BeginExecute = null;

        public event ExecuteHandler EndExecute = null;

        public event ExecuteHandler Failure = null;

        private void m_ProcessWorks(object o)
        {
            try
            {
                while (m_WorkQueue.Count > 0)
                {
                    // Example: with limit 4 and four items running, the loop sleeps 50 ms per pass
                    // until an m_ExecuteWork decrements the count.
                    if (m_iCurrentThreadCount < m_iMaxThreadCount)
                    {
                        // Counted before queuing, so the slot is taken even before the pool thread
                        // starts.
                        Interlocked.Increment(ref m_iCurrentThreadCount);

                        lock (m_WorkQueue)
                        {
                            IWork context = m_WorkQueue.Dequeue();
                            ThreadPool.QueueUserWorkItem(new WaitCallback(m_ExecuteWork), context);
                        }
                    }
                    else
                    {
                        m_nlog.Debug("Max thread reached. Wait for a free slot...");
                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception ex)
            {
                m_nlog.ErrorException(ex.GetType().ToString(), ex);
                m_nlog.Error("Exception processing WorkQueue works. Message = {0}", ex.Message);
            }
            finally
            {
                lock (sync)
                {
                    // Checked again under sync: a work enqueued after the loop saw an empty queue
                    // found m_bWorking still set and started no dispatcher, so start one for it.
                    m_bWorking = m_WorkQueue.Count > 0;
                    if (m_bWorking)
                        new AsyncMethodInvoker(m_ProcessWorks).BeginInvoke(null, null, null);
                    m_nlog.Debug("All work done. Wait for more.");
                }
            }
        }

        /// <summary>
        /// state is the IWork dequeued by m_ProcessWorks.
        /// </summary>
        private void m_ExecuteWork(object state)
        {
            try
            {
                if (state != null)
                {
                    IWork context = (IWork)state;
                    if (context != null)
                    {
                        // On started
                        // Each event is read once, so a subscriber leaving on another thread
                        // cannot make it null between the check and the call.
                        ExecuteHandler beginExecute = BeginExecute;
                        if (beginExecute != null)
                        {
                            // An exception here skips Execute and EndExecute and is caught by the
                            // outer handler.
                            beginExecute(this, context);
                        }
                        try
                        {
                            // Execution
                            context.Execute();
                        }
                        catch (Exception ex)
                        {
                            // Only exceptions from Execute reach here; exceptions thrown by the
                            // Failure handler go to the outer catch.
                            m_nlog.ErrorException(ex.GetType().ToString(), ex);
                            m_nlog.Error(ex.Message);
                            // On failure
                            ExecuteHandler failure = Failure;
                            if (failure != null)
                            {
                                failure(this, context);
                            }
                        }
                        finally
                        {
                            // On complete
                            ExecuteHandler endExecute = EndExecute;
                            if (endExecute != null)
                            {
                                endExecute(this, context);
                            }
                        }
                    }//end if (context != null)
                }
            }
            catch (Exception ex)
            {
                m_nlog.ErrorException(ex.GetType().ToString(), ex);
                m_nlog.Error("Exception thrown Executing work");
            }
            finally
            {
                // Runs even when a handler throws, so a failed item still frees its slot for the
                // dispatcher.
                Interlocked.Decrement(ref m_iCurrentThreadCount);
            }
        }
    }
}
