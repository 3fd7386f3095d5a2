/*
 * Checks the WaitHandleResult that MutexExtensions' SafeWaitOne and SafeWaitAny return for a null
 * handle, a timeout, success, a disposed handle and an abandoned mutex. It also checks how
 * SafeReleaseMutex treats null and a mutex the thread does not own.
 */
namespace Agent.Messaging.Tests
{
    using System;
    using System.Threading;
    using Xunit;

    public class MutexExtensionsTests
    {
        [Fact]
        public void SafeWaitOneReportsEachOutcome()
        {
            Assert.Equal(WaitHandleResult.NullHandle, MutexExtensions.SafeWaitOne(null, 0));

            var mutex = new Mutex();
            var taken = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            // Another thread holds the mutex, so a zero-timeout wait from the test thread times
            // out. Setting release lets that thread give the mutex back before the test takes it.
            var holder = new Thread(() =>
            {
                mutex.WaitOne();
                taken.Set();
                release.WaitOne();
                mutex.ReleaseMutex();
            });
            holder.Start();
            taken.WaitOne();
            Assert.Equal(WaitHandleResult.TimedOut, mutex.SafeWaitOne(0));
            release.Set();
            holder.Join();

            Assert.Equal(WaitHandleResult.Acquired, mutex.SafeWaitOne(0));
            mutex.ReleaseMutex();
            mutex.Dispose();
            // A wait on a disposed mutex reports Disposed instead of throwing.
            Assert.Equal(WaitHandleResult.Disposed, mutex.SafeWaitOne(0));
        }

        [Fact]
        public void SafeWaitAnyReportsEachOutcome()
        {
            int index;
            var unset = new ManualResetEvent(false);
            var set = new ManualResetEvent(true);

            Assert.Equal(WaitHandleResult.NullHandle, MutexExtensions.SafeWaitAny(null, 0, out index));
            // One null entry in the array is enough to give NullHandle.
            Assert.Equal(WaitHandleResult.NullHandle, MutexExtensions.SafeWaitAny(new WaitHandle[] { unset, null }, 0, out index));
            // An empty array gives Failed, not NullHandle.
            Assert.Equal(WaitHandleResult.Failed, MutexExtensions.SafeWaitAny(new WaitHandle[0], 0, out index));
            Assert.Equal(WaitHandleResult.TimedOut, MutexExtensions.SafeWaitAny(new WaitHandle[] { unset }, 0, out index));
            // After a timeout the index is -1; after success it is the signalled handle's
            // position, 1 here.
            Assert.Equal(-1, index);
            Assert.Equal(WaitHandleResult.Acquired, MutexExtensions.SafeWaitAny(new WaitHandle[] { unset, set }, 0, out index));
            Assert.Equal(1, index);
        }

        [Fact]
        public void SafeWaitsTakeAMutexAbandonedByAnEndedThread()
        {
            var mutex = new Mutex(false, Guid.NewGuid().ToString());
            Abandon(mutex);
            // A wait on an abandoned mutex reports Acquired, and the test thread then owns the
            // mutex, which is why it releases it next.
            Assert.Equal(WaitHandleResult.Acquired, mutex.SafeWaitOne(0));
            mutex.ReleaseMutex();

            int index;
            Abandon(mutex);
            Assert.Equal(WaitHandleResult.Acquired, MutexExtensions.SafeWaitAny(new WaitHandle[] { new ManualResetEvent(false), mutex }, 0, out index));
            Assert.Equal(1, index);
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// The thread takes the mutex and ends without releasing it, which leaves the mutex
        /// abandoned.
        /// </summary>
        private static void Abandon(Mutex mutex)
        {
            var holder = new Thread(() => mutex.WaitOne());
            holder.Start();
            holder.Join();
        }

        [Fact]
        public void SafeReleaseMutexRefusesNullAndRethrowsForAMutexNotHeld()
        {
            Assert.Throws<ArgumentNullException>(() => MutexExtensions.SafeReleaseMutex(null));

            var mutex = new Mutex();
            // Releasing a mutex this thread does not own raises the runtime's
            // ApplicationException, and SafeReleaseMutex lets it out.
            Assert.Throws<ApplicationException>(() => mutex.SafeReleaseMutex());
        }
    }
}
