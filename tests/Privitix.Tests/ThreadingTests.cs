/*
 * Exercises the timed lock helpers, DynamicIterator and WorkQueue. Holder creates real contention
 * by taking a lock on a second thread and keeping it until disposed. Work appends to a shared log
 * under a lock, so the order of runs and queue events can be asserted once every work has ended.
 * TimeoutMessage turns an expected LockTimeoutException into its message, so each test compares
 * exact message text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Privitix.Threading;
using Xunit;

namespace Privitix.Tests
{
    public class ThreadingTests
    {
        // Takes a lock on another thread and keeps it until disposed.
        sealed class Holder : IDisposable
        {
            /// <summary>
            /// Set only by Dispose; the holding thread waits on it inside its using block, so the
            /// lock stays held until then.
            /// </summary>
            readonly ManualResetEventSlim release = new ManualResetEventSlim();
            readonly Thread thread;

            public Holder(Func<IDisposable> acquire)
            {
                // The constructor waits on this, so it returns only once the other thread really
                // holds the lock; without it a test could try the lock before any contention
                // exists.
                var held = new ManualResetEventSlim();
                thread = new Thread(() =>
                {
                    // The lock is acquired on the new thread, so that thread owns it, and attempts
                    // from the test thread contend with it.
                    using (acquire())
                    {
                        held.Set();
                        release.Wait();
                    }
                });
                thread.Start();
                held.Wait();
            }

            public void Dispose()
            {
                release.Set();
                // Join makes Dispose return only after the lock is released, so code after a
                // Holder's using block finds the lock free.
                thread.Join();
            }
        }

        class Work : IWork
        {
            readonly string name;
            readonly List<string> log;
            readonly Action action;

            public Work(string name, List<string> log, Action action = null)
            {
                this.name = name;
                this.log = log;
                // A null action becomes a no-op, so Execute can call it without a check.
                this.action = action ?? (() => { });
            }

            public void Execute()
            {
                // Queue events and works append from pool threads, so every writer to the log
                // locks on it.
                lock (log) log.Add("run " + name);
                // An exception from the action leaves Execute; the queue test uses this to raise
                // Failure.
                action();
            }

            public override string ToString() { return name; }
        }

        static string TimeoutMessage(Func<IDisposable> acquire)
        {
            // If acquire succeeds instead of throwing, Dispose releases the lock at once, so a
            // failing assertion leaves nothing held.
            return Assert.Throws<LockTimeoutException>(() => acquire().Dispose()).Message;
        }

        [Fact]
        public void TimedLockTimesOutWhileAnotherThreadHoldsIt()
        {
            var target = new object();
            using (new Holder(() => TimedLock.Lock(target, 50)))
            {
                // The default message ends with the target's ToString; with a name such as "busy"
                // the name takes its place, even with a zero timeout.
                Assert.Equal("Timeout waiting for lock " + target, TimeoutMessage(() => TimedLock.Lock(target, 50)));
                Assert.Equal("Timeout waiting for lock busy", TimeoutMessage(() => TimedLock.Lock(target, 0, "busy")));
            }
            // Disposing the Holder freed the lock, so this acquire succeeds, and IsEntered going
            // false after the block shows that disposing exits the monitor.
            using (TimedLock.Lock(target, 50))
                Assert.True(Monitor.IsEntered(target));
            Assert.False(Monitor.IsEntered(target));
        }

        [Fact]
        public void ReaderWriterLockTimesOutAgainstAWriter()
        {
            var rw = new ReaderWriterLock();
            using (new Holder(() => TimedReaderWriterLock.WriterLock(rw, 50, null)))
            {
                Assert.Equal("Reader lock timed out after 50 milliseconds", TimeoutMessage(() => TimedReaderWriterLock.ReaderLock(rw, 50, null)));
                Assert.Equal("Writer lock timed out after 50 milliseconds", TimeoutMessage(() => TimedReaderWriterLock.WriterLock(rw, 50, null)));
                // A non-null last argument replaces the whole message, not just part of it.
                Assert.Equal("mine", TimeoutMessage(() => TimedReaderWriterLock.ReaderLock(rw, 50, "mine")));
            }
            using (TimedReaderWriterLock.WriterLock(rw, 50, null))
                Assert.True(rw.IsWriterLockHeld);
            Assert.False(rw.IsWriterLockHeld);
        }

        [Fact]
        public void WriterLockUnderAReaderLockUpgradesAndRestores()
        {
            var rw = new ReaderWriterLock();
            using (TimedReaderWriterLock.ReaderLock(rw, 50, null))
            {
                // The writer lock is requested while this thread holds a reader lock; leaving the
                // block must restore the reader lock alone.
                using (TimedReaderWriterLock.WriterLock(rw, 50, null))
                    Assert.True(rw.IsWriterLockHeld);
                Assert.True(rw.IsReaderLockHeld);
                Assert.False(rw.IsWriterLockHeld);

                using (TimedReaderWriterLock.UpgradeToWriterLock(rw, 50, null))
                    Assert.True(rw.IsWriterLockHeld);
                Assert.True(rw.IsReaderLockHeld);
            }
            Assert.False(rw.IsReaderLockHeld);
        }

        [Fact]
        public void UpgradeTimesOutAgainstAnotherReader()
        {
            var rw = new ReaderWriterLock();
            using (new Holder(() => TimedReaderWriterLock.ReaderLock(rw, 50, null)))
            {
                // The test thread takes its own reader lock directly, so both helpers must get
                // past the Holder's reader and time out.
                rw.AcquireReaderLock(50);
                try
                {
                    Assert.Equal("Writer lock timed out after 50 milliseconds", TimeoutMessage(() => TimedReaderWriterLock.WriterLock(rw, 50, null)));
                    // The test does not assume whether the timed-out WriterLock kept this thread's
                    // reader lock, and retakes it so the upgrade starts from the same state.
                    if (!rw.IsReaderLockHeld)
                        rw.AcquireReaderLock(50);
                    Assert.Equal("Upgrade to Writer lock timed out after 50 milliseconds", TimeoutMessage(() => TimedReaderWriterLock.UpgradeToWriterLock(rw, 50, null)));
                }
                finally
                {
                    // Released only if held, since either timeout path may have dropped it.
                    if (rw.IsReaderLockHeld)
                        rw.ReleaseReaderLock();
                }
            }
        }

        [Fact]
        public void DynamicIteratorFollowsAChangingList()
        {
            var list = new ArrayList { "a", "b", "c" };
            var seen = new List<object>();
            // Removing "a" while on it must not skip "b", and "d", added while on "b", must still
            // be reached, giving a, b, c, d.
            foreach (object item in new DynamicIterator(list))
            {
                seen.Add(item);
                if ((string)item == "a")
                    list.Remove("a");
                if ((string)item == "b")
                    list.Add("d");
            }
            Assert.Equal(new object[] { "a", "b", "c", "d" }, seen);
        }

        [Fact]
        public void DynamicIteratorStopsAtNullAndSkipsARepeatedElement()
        {
            // The repeated "a" is yielded once and the null ends iteration, so "c" is never seen;
            // Reset then starts again at the first element.
            IEnumerator iterator = ((IEnumerable)new DynamicIterator(new ArrayList { "a", "a", "b", null, "c" })).GetEnumerator();
            var seen = new List<object>();
            while (iterator.MoveNext())
                seen.Add(iterator.Current);
            Assert.Equal(new object[] { "a", "b" }, seen);

            iterator.Reset();
            Assert.True(iterator.MoveNext());
            Assert.Equal("a", iterator.Current);
        }

        // The queue runs its dispatcher and its works on pool threads; in a full test run other
        // tests hold pool threads, and Mono adds new ones slowly, so a work may start seconds late.
        const int PoolWait = 10000;

        [Fact]
        public void WorkQueueRunsWorksInOrderWithTheirEvents()
        {
            var queue = new WorkQueue(1);
            var log = new List<string>();
            var gate = new ManualResetEventSlim();
            var begun = new ManualResetEventSlim();
            // Each EndExecute handler signals once, so done is set only after all three works
            // ended, the failing one included.
            var done = new CountdownEvent(3);
            queue.BeginExecute += (s, w) => { lock (log) log.Add("begin " + w); begun.Set(); };
            queue.Failure += (s, w) => { lock (log) log.Add("fail " + w); };
            queue.EndExecute += (s, w) => { lock (log) log.Add("end " + w); done.Signal(); };

            // Work 1 blocks on the gate (at most one second); waiting for begun makes 2 and 3
            // queue up behind a running work instead of racing it.
            queue.EnqueueWork(new Work("1", log, () => gate.Wait(1000)));
            Assert.True(begun.Wait(PoolWait));
            // The expected log puts "fail 2" after its run and before "end 2", and the queue goes
            // on to run work 3.
            queue.EnqueueWork(new Work("2", log, () => { throw new InvalidOperationException(); }));
            queue.EnqueueWork(new Work("3", log));
            gate.Set();

            Assert.True(done.Wait(PoolWait));
            // Each end handler logs before signalling, so "end 3" is already in the log once done
            // is set.
            Assert.Equal(new[] { "begin 1", "run 1", "end 1", "begin 2", "run 2", "fail 2", "end 2", "begin 3", "run 3", "end 3" }, log);
        }

        [Fact]
        public void WorkQueueRunsAWorkEnqueuedAsThePreviousEnds()
        {
            var queue = new WorkQueue();
            var ended = new AutoResetEvent(false);
            var log = new List<string>();
            // An AutoResetEvent releases one wait per signal, so each iteration can pass only on
            // its own work's end.
            queue.EndExecute += (s, w) => ended.Set();
            // Each work races the dispatcher that ran the one before out of its loop; without the
            // fix one was stranded within a hundred works.
            for (int i = 0; i < 5000; i++)
            {
                queue.EnqueueWork(new Work(i.ToString(), log));
                // The message names the work whose end never came within PoolWait.
                Assert.True(ended.WaitOne(PoolWait), "work " + i + " never ran");
            }
        }
    }
}
