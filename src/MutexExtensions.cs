namespace Agent.Messaging
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    /// <summary>
    /// Wait and release helpers that report failures as return values instead of exceptions, so
    /// loops can bail out on a status.
    /// </summary>
    public static class MutexExtensions
    {
        /// <summary>
        /// Like WaitHandle.WaitOne, but safely converts the exceptions
        /// it throws into return values.
        /// WaitOne just refuses to work after a mutex has been abandoned;
        /// this method is safe in that case.
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="timeout">Timeout in ms, or -1 for "wait forever"</param>
        /// <returns></returns>
        public static WaitHandleResult SafeWaitOne(this WaitHandle handle, int timeout)
        {
            WaitHandleResult retval = WaitHandleResult.Failed;

            // A null handle is reported rather than thrown, so callers need no separate null
            // check.
            if(handle == null) return WaitHandleResult.NullHandle;

            try
            {
                bool gotIt = handle.WaitOne(timeout);

                if(gotIt) retval = WaitHandleResult.Acquired;
                else retval = WaitHandleResult.TimedOut;

            }
            catch(ObjectDisposedException)
            {
                retval = WaitHandleResult.Disposed;
            }
            catch(AbandonedMutexException)
            {
                // The abandoned mutex now belongs to this thread, so it is reported as acquired.
                retval = WaitHandleResult.Acquired;
            }

            return retval;
        }

        /// <summary>
        /// Like WaitHandle.WaitAny, but safely converts the exceptions
        /// it throws into return values.
        /// WaitOne just refuses to work after a mutex has been abandoned;
        /// this method is safe in that case.
        /// </summary>
        /// <param name="handles">array of wait handles that await in an OR condition</param>
        /// <param name="timeout">milliseconds timeout, -1 for "wait forever"</param>
        /// <param name="acquiredIndex">if return value is Acquired, index of the wait handle that was acquired</param>
        /// <returns></returns>
        public static WaitHandleResult SafeWaitAny(WaitHandle[] handles, int timeout, out int acquiredIndex)
        {
            WaitHandleResult retval = WaitHandleResult.Failed;
            // Stays -1 on every path except Acquired, so callers must check the result before
            // using the index.
            acquiredIndex = -1;

            if(handles == null) return WaitHandleResult.NullHandle;
            // An empty array is treated as Failed instead of being passed to WaitAny.
            if(handles.Length == 0) return WaitHandleResult.Failed;

            foreach(var h in handles)
            {
                // Any single null entry fails the whole wait before anything is waited on.
                if(h == null) return WaitHandleResult.NullHandle;
            }

            int n;

            try
            {
                n = WaitHandle.WaitAny(handles, timeout);

                if(n == WaitHandle.WaitTimeout) retval = WaitHandleResult.TimedOut;
                else
                {
                    retval = WaitHandleResult.Acquired;
                    acquiredIndex = n;
                }
            }
            catch(ObjectDisposedException)
            {
                retval = WaitHandleResult.Disposed;
            }
            catch(AbandonedMutexException e)
            {
                // The abandoned mutex now belongs to this thread, so it is reported as acquired.
                retval = WaitHandleResult.Acquired;
                acquiredIndex = e.MutexIndex;
            }

            return retval;
        }
        
        /// <summary>
        /// Release counterpart of SafeWaitOne: a disposed mutex is only logged, but releasing a
        /// mutex not owned by this thread is logged and rethrown.
        /// </summary>
        public static void SafeReleaseMutex(this Mutex mutex)
        {
            // Unlike the wait helpers, a null mutex is a programming error here and throws.
            if(mutex == null) throw new ArgumentNullException("mutex");

            try
            {
                mutex.ReleaseMutex();
            }
            catch(ObjectDisposedException)
            {
                Debug.WriteLine("Attempt to release a mutex that was already disposed; could be an app bug");
            }
            catch
            {
                Debug.WriteLine("Attempt to release a mutex that wasn't held by this thread - nasty app bug");
                throw;
            }

        }
    }
}
