using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Phone.Controls;

namespace Agent.Messaging
{
    public class MessageReceiver : IDisposable
    {
        #region Public events

        /// <summary>
        /// Raised after a messages has been received at the receiver
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Raised when it is detected that the other end has exited
        /// </summary>
        public event EventHandler SenderDisconnected;

        /// <summary>
        /// Raised when the module fails in any fashion
        /// </summary>
        /// <remarks>
        /// The receiver becomes unusable if this event is raised because, in general, the cause of the failure can't be resolved. After receiving this event, the receiver transitions to the 'Error' state, 
        /// and the Dispose() method should be called as soon as possible
        /// </remarks>
        public event EventHandler Failed;


        /// <summary>
        /// Raised when the wait loop was asked to stop either via a call to Stop or StopAsync; this is a result of having called those methods.
        /// </summary>
        /// <remarks>
        /// Before this event is raised, the receiver will have transitioned to the 'Initialized' state, and it can be safely started again
        /// </remarks>
        public event EventHandler Stopped;

        #endregion

        #region Internal data

        /// <summary>
        /// The mutex name and queue name are both built from the channel name. They must match what
        /// the sender builds from the same channel name.
        /// </summary>
        internal const string MUTEX_SUFFIX = "_channel_mutex";
        internal const string QUEUE_SUFFIX = "_q";
        private const int MAX_WAITS_FOR_SENDER = 3;
        private const int WAIT_FOR_SENDER_DISCONNECT_TIMEOUT_MS = 200;
        private const int WAIT_FOR_SENDER_CONNECT_TIMEOUT_MS = 1000*1;

        private StateMachineHelper<SenderReceiverStateMachineState> stateMachine;

        private ManualResetEvent exitWaitLoopSignal = null;          // this is used by the public Stop() methods to signal the current Wait loop that it should exit
        private ManualResetEvent waitLoopTerminatedSignal = null;    // this is used by the public Stop() methods, and by Dispose(), to wait until the wait loop has really exited
        private Mutex channelMutex;

        private Thread waitLoopThread = null;
            
        private string channelName;
        private MessageQueue queue;
        private DetailedLogger logger;

        private SenderReceiverStateMachineState waitThreadExitState;

        private static Object staticLockObject = typeof(MessageReceiver);
        private int instanceId;
        private static int nextThreadId = 0;
        private static int nextInstanceId = 0;

        // set up the allowed transitions as a static object so we don't need to re-make it for each instance
        private static Dictionary<SenderReceiverStateMachineState, IEnumerable<SenderReceiverStateMachineState>> allowedTransitions;
        private static IEnumerable<SenderReceiverStateMachineState> sinkStates;

        static MessageReceiver()
        {
            // set up the allowed state transitions, keyed on the state being left
            allowedTransitions = new Dictionary<SenderReceiverStateMachineState, IEnumerable<SenderReceiverStateMachineState>>();
            // Keys are the state being left. A state with no entry (Error, Disposed) can only move
            // to one of the sink states below, which every state can move to.
            allowedTransitions[SenderReceiverStateMachineState.Uninitialized] = new SenderReceiverStateMachineState[] { SenderReceiverStateMachineState.Initialized };     // newly created object only can go to initialized
            allowedTransitions[SenderReceiverStateMachineState.Initialized] = new SenderReceiverStateMachineState[] { SenderReceiverStateMachineState.Starting };
            allowedTransitions[SenderReceiverStateMachineState.Starting] = new SenderReceiverStateMachineState[] { SenderReceiverStateMachineState.Running }; 
            allowedTransitions[SenderReceiverStateMachineState.Running] = new SenderReceiverStateMachineState[] { SenderReceiverStateMachineState.Disconnected };
            allowedTransitions[SenderReceiverStateMachineState.Disconnected] = new SenderReceiverStateMachineState[] {
                    SenderReceiverStateMachineState.Initialized,
                    SenderReceiverStateMachineState.Starting};
            allowedTransitions[SenderReceiverStateMachineState.Stopping] = new SenderReceiverStateMachineState[] { SenderReceiverStateMachineState.Initialized };

            sinkStates = new SenderReceiverStateMachineState[]{
                SenderReceiverStateMachineState.Stopping,
                SenderReceiverStateMachineState.Disposed,
                SenderReceiverStateMachineState.Error
            };
        }

        #endregion

        #region CTOR, Start, Stop, Dispose, Finalize

        /// <summary>
        /// Creates a new MessageReceiver
        /// </summary>
        /// <param name="channelName">Name of channel to listen on; MUST match the name passed to the sender</param>
        public MessageReceiver(string channelName)
        {
            lock(staticLockObject)
            {
                // The id is taken under the static lock so that concurrent constructors get
                // distinct ids for logger names.
                this.instanceId = nextInstanceId++;
            }     

            this.stateMachine = new StateMachineHelper<SenderReceiverStateMachineState>(allowedTransitions, sinkStates, SenderReceiverStateMachineState.Uninitialized, allowTransitionToCurrentState: true);
            this.channelName = channelName;
            this.logger = new DetailedLogger(channelName + "_" + this.instanceId);

            this.logger.Log("Starting up... ");
            
            // If any of these fails, everything created so far is released and the object is put
            // in Error, a sink state, before the exception is rethrown.
            try
            {
                // open or create a a named mutex to allow us to check for the presence of a listener
                channelMutex = new Mutex(false, channelName + MUTEX_SUFFIX);
                
                // open or create a queue
                queue = MessageQueue.OpenQueue(channelName + QUEUE_SUFFIX);

                // make the events we'll be using to shut down the wait thread
                exitWaitLoopSignal = new ManualResetEvent(false);
                waitLoopTerminatedSignal = new ManualResetEvent(false);                
            }
            catch(Exception ex)
            {
                logger.Log("Receiver hit exception " + ex.Message + " during construction... ", LoggerSeverity.Error);

                // Because we haven't got any threads running yet, we can just throw the exception back to the caller, but first put the object into the 'error' state to
                // ensure the operation of the code and to catch bugs; the calling class can than dispose the object directly without calling Stop()

                CleanupResources();
                // Error is a sink, so the later move to Initialized never happens for an object
                // that failed to construct.
                this.stateMachine.GoToState(SenderReceiverStateMachineState.Error);

                throw;
            }

            this.stateMachine.GoToState(SenderReceiverStateMachineState.Initialized);
            this.logger.Log("Constructed OK");

            // Don't start the listening thread until explicitly told to do so
        }

        private void CleanupResources()
        {
            // The logger is skipped once the state is Disposed, because Dispose sets Disposed
            // before calling this method.
            if (this.logger != null && !this.stateMachine.IsInState(SenderReceiverStateMachineState.Disposed))           // can't log after we've disposed the logger
                this.logger.Log("Cleaning up...");

            if (channelMutex != null)
                channelMutex.Dispose();
            channelMutex = null;

            if (queue != null)
                queue.Dispose();
            queue = null;

            // can't dispose of the thread object, but can tell GC to collect it
            if (waitLoopThread != null)
                waitLoopThread = null;

            // dispose of the stop events...
            if (this.exitWaitLoopSignal != null)
                this.exitWaitLoopSignal.Dispose();
            this.exitWaitLoopSignal = null;

            // ... and terminated event
            if (this.waitLoopTerminatedSignal != null)
                this.waitLoopTerminatedSignal.Dispose();
            this.waitLoopTerminatedSignal = null;            
        }

        /// <summary>
        /// Starts listening for messages from the sender. This method will return before the message listening has actually started.
        /// </summary>
        public void Start()
        {
            this.logger.Log("Starting; current state is " + this.stateMachine.CurrentState);

            // if we're already starting or running, that's OK - just return. Otherwise try and move to the Starting state
            lock (this)
            {
                // A repeated Start returns here in Starting or Running; any other state that
                // cannot move to Starting reaches GoToState, which throws.
                if (this.stateMachine.IsInState(SenderReceiverStateMachineState.Starting, SenderReceiverStateMachineState.Running))
                {
                    return;
                }

                this.stateMachine.GoToState(SenderReceiverStateMachineState.Starting);
            }

            // create the thread if we need to
            if (waitLoopThread == null || waitLoopThread.IsAlive == false)
            {
                this.logger.Log("Creating main wait thread object");
                this.waitLoopThread = new Thread(WaitForMessages);
            }

            this.logger.Log("Kicking off the main wait thread");

            // first make sure the wait loop terminated event is reset, otherwise we can won't be able to spot it going on...
            this.exitWaitLoopSignal.Reset();
            this.waitLoopTerminatedSignal.Reset();
            // This must be set before the wait thread starts. If it were left over from an earlier
            // run as Error or Disconnected, WaitThreadExitHandler could act on a stale value.
            // WaitForMessages overwrites it with Stopping at once.
            this.waitThreadExitState = SenderReceiverStateMachineState.Running;			// after kicking off the thread, will be in the 'Running' state until it goes wrong

            this.waitLoopThread.Start();

            // also start a thread to monitor for the exit wait thread signalling event finishing
            new Thread(WaitThreadExitHandler).Start();
        }

        private void WaitThreadExitHandler(Object state)
        {
            // set the thread name to something recognisable
            lock (staticLockObject)
            {
                Thread.CurrentThread.Name = "loop exit handler " + nextThreadId++;
            }

            // block until the wait loop thread has exited
            logger.Log("Waiting for main wait loop to terminate... joining " + waitLoopThread.Name);
            // This reads the field at join time. A Start that runs before this line replaces
            // waitLoopThread, so the helper could join the newer thread.
            waitLoopThread.Join();

            logger.Log("Joined! Current state is " + this.stateMachine.CurrentState + " and thread exit state was " + waitThreadExitState);

            // set the state to whatever the thread exit state was set to be in the wait thread
            lock (this)
            {
                switch (waitThreadExitState)
                {
                    case SenderReceiverStateMachineState.Error:
                        logger.Log("Thread ended with an error, going to error state", LoggerSeverity.Warning);
                        this.stateMachine.GoToState(SenderReceiverStateMachineState.Error);
                        break;

                    case SenderReceiverStateMachineState.Stopping:
                        logger.Log("Thread ended because it was asked to stop, going to initialized state", LoggerSeverity.Trace);
                        this.stateMachine.GoToState(SenderReceiverStateMachineState.Initialized);
                        break;

                    case SenderReceiverStateMachineState.Disconnected:
                        logger.Log("Thread ended because the sender disconnected, going to disconnected state", LoggerSeverity.Trace);
                        this.stateMachine.GoToState(SenderReceiverStateMachineState.Disconnected);
                        break;

                    default:        // ERROR - unknown exit state
                        logger.Log("Unknown thread exit value " + waitThreadExitState, LoggerSeverity.Error);
                        System.Diagnostics.Debug.Assert(false, "Unknown thread exit value " + waitThreadExitState);
                        break;
                }

                // set the event so any threads calling the blocking 'Stop' method are released - this is irrelevant of the reason the thread was asked/had to exit (ie connection dropped or deliberately stopping)
                // it is set under the lock that Start takes, so a restart's reset always comes after it
                this.waitLoopTerminatedSignal.Set();
            }

            // raise the corresponding event, so anyone waiting on the event will see it only after the state machine has transitioned
            switch (waitThreadExitState)
            {
                case SenderReceiverStateMachineState.Error:
                    RaiseFailed();
                    break;

                case SenderReceiverStateMachineState.Stopping:
                    RaiseStopped();
                    break;

                case SenderReceiverStateMachineState.Disconnected:                    
                    RaiseSenderDisconnected();
                    break;
            }

            logger.Log("Thread is exiting");
        }

        /// <summary>
        /// Asks the listener stop listening; this method returns immediately and you will have to subscribe to the 'Stopped" event to find out when the listener thread has really stopped
        /// </summary>
        /// <remarks>
        /// Non-blocking.
        /// </remarks>
        public void StopAsync()
        {
            Stop(false);
        }

        /// <summary>
        /// Asks the listener stop listening; this method will block until the listener has actually stopped
        /// </summary>
        /// <remarks>
        /// Blocking.
        /// </remarks>
        public void Stop()
        {
            Stop(true);
        }

        /// <summary>
        /// Shared by Stop and StopAsync. When waitUntilStopped is true, the call returns only after
        /// the exit handler has set waitLoopTerminatedSignal.
        /// </summary>
        private void Stop(bool waitUntilStopped)
        {
            this.logger.Log("Stopping... wait=" + waitUntilStopped);

            // sanity check - can't call stop and block from the same thread as the wait thread, you'd deadlock
            if (Thread.CurrentThread == waitLoopThread)
            {
                this.logger.Log("Can't call from the main loop thread; will deadlock", LoggerSeverity.Error);
                System.Diagnostics.Debug.Assert(false, "Can't call Stop from the main loop thread; will deadlock");
            }

            // wait until the wait thread has left 'Starting' for 'Running', as the sender does; once 'Stopping', it can't go to 'Running'
            while (this.stateMachine.CurrentState == SenderReceiverStateMachineState.Starting)
                Thread.Sleep(1);

            // change the state to 'stopping' - NOTE current state and thread exit state are different - stopping by asking is faintly different to stopping because the connection was dropped
            lock (this)
            {
                bool invalidStates;
				// Stopping is a sink state, so this test always passes. Stop returns in Stopping,
				// Uninitialized, Initialized and Disconnected, and goes on in Running, Disposed and
				// Error; so Dispose, already in Disposed, still stops a running loop.
				if (this.stateMachine.CanGoToState(SenderReceiverStateMachineState.Stopping))
				{
					invalidStates = this.stateMachine.IsInState(SenderReceiverStateMachineState.Stopping, SenderReceiverStateMachineState.Uninitialized, SenderReceiverStateMachineState.Initialized, SenderReceiverStateMachineState.Disconnected);
                }
                else
                {
                    invalidStates = false;
                }

                if (invalidStates)
                {
                    // no point setting the stop event because we're already stopped, so just return
                    return;
                }
                else
                {
                    // no loop thread was ever created, so there is nothing to stop or wait for
                    if (this.waitLoopThread == null)
                        return;

                    // Stopping is entered only while the loop thread is alive. If the thread has
                    // already ended, WaitThreadExitHandler will drive the state from its exit
                    // state instead.
                    if (this.waitLoopThread.IsAlive == true)        // might not be alive because of an exception in the last Start already
                        this.stateMachine.GoToState(SenderReceiverStateMachineState.Stopping);
                }
            }

            logger.Log("Setting event to let main loop know it should stop" + this.waitLoopThread.Name);
            this.exitWaitLoopSignal.Set();       // now tell the wait thread that it should exit - whether it's waiting for a message, or for the other end to connect

            // optionally block until the event is raised
            if (waitUntilStopped == true)
            {
                this.logger.Log("Waiting until the thread stopped event is set...");
                // A blocking Stop called on the wait thread would wait forever for itself. The
                // check above only logs and asserts; it does not return.
                this.waitLoopTerminatedSignal.WaitOne();
                this.logger.Log(".. and done waiting!");
            }
        }

        #endregion

        #region Waiting for mesages

        private void WaitForMessages()
        {
            // set the thread name to something recognisable
            lock (staticLockObject)
            {
                Thread.CurrentThread.Name = "wait thread " + nextThreadId++;
            }

            // all code after this points runs in the listening thread

            logger.Log("Main wait thread starting");

            // This starts false so that a free mutex before the first contact is read as "not yet
            // connected", not as a disconnect.
            bool senderAlive = false;            // we start knowing that there's no sender connected

            // move to running state
            this.stateMachine.GoToState(SenderReceiverStateMachineState.Running);

            // default thread exit state is stopping: the loop test below fails only once Stop or Dispose has moved the state on;
            // a sender disconnect or a failed wait sets its own exit state
            this.waitThreadExitState = SenderReceiverStateMachineState.Stopping;

            // the main loop of the listening thread: do the following in a loop until we exit:
            //  1. wait until a message is waiting at the queue, or the channel mutex disconnects, or we're told to stop
            //  2. if told to stop, exit
            //  3. if channel detected as disconnected, exit and leave all messages in the queue, if any
            //  4. get any messages from the queue and raise an event containing them for each

            while (this.stateMachine.CurrentState == SenderReceiverStateMachineState.Running)
            {
                logger.Log("Wait Loop starts...");
                WaitHandleResult result = WaitHandleResult.Failed;

                // register an interest in the mutex so we can detect when the other end disconnects, or in messages
                WaitLoopCoreResult exitResult = WaitLoopCore(senderAlive);

                if (exitResult == WaitLoopCoreResult.MessagesWaiting || exitResult == WaitLoopCoreResult.SenderAlive)
                {
                    // ok, messages are waiting - drain the message queue, raising events for each one
                    // OR - sender is there and we didn't previously know it - get any messages current waiting
                    CheckForMessages();
                }
                else if (exitResult == WaitLoopCoreResult.SenderDisconnected)
                {
                    // sender has disconnected - exit
                    this.waitThreadExitState = SenderReceiverStateMachineState.Disconnected;
                    break;
                }
                else if (exitResult == WaitLoopCoreResult.StopReceived)
                {
                    // we've been told to stop - by the stop event or by disposing
                    this.waitThreadExitState = SenderReceiverStateMachineState.Stopping;
                    break;                    
                }

                // restart the loop
                senderAlive = true;            // we know the sender is alive here

                // Wait until one of two things occur:
                //      a. A new message is waiting; if we didn't wait here, we'd end up in a busy loop, 
                //      b. We're told to stop listening
                //
                // Clients can't accidentally deadlock because they would have already waited on the mutex by this point
                logger.Log("About to wait until either a message is received or we're told to stop");

                int index = -1;
                // Index 0 is the channel mutex, index 1 is the exit signal. This blocks until the
                // sender releases its mutex or Stop sets the signal. The index test below relies
                // on this order.
                result = MutexExtensions.SafeWaitAny(new WaitHandle[] { this.channelMutex, this.exitWaitLoopSignal }, Timeout.Infinite, out index);

                if (result != WaitHandleResult.Acquired)
                {
                    this.logger.Log("Couldn't acquire either handle (" + result + ")", LoggerSeverity.Error);
                    System.Diagnostics.Debug.Assert(false, "Couldn't acquire handles for waiting!");
                    this.waitThreadExitState = SenderReceiverStateMachineState.Error;
                    break;
                }

                // check what woke us up - was it a new message, or asking to stop?
                if (index != 0)
                {
                    // index != 0 means either told to stop, or disposed of - treat the latter as a stop and bail too
                    this.logger.Log("Told to stop listening while waiting for a message to arrive; bailing", LoggerSeverity.Information);
                    waitThreadExitState = SenderReceiverStateMachineState.Stopping;
                    break;
                }

                // release the mutex right away because it's just being used to check for whether a client is listening; the queue is protected by its own interprocess mutex
                MutexExtensions.SafeReleaseMutex(channelMutex);

                // otherwise a new message is waiting - restart loop to waiting for the mutex again, then drain the queue
            }

            logger.Log("Thread is exiting with code " + waitThreadExitState);
            // thread exits - exit event is set after this function returns
        }

        /// <summary>
        /// Polls the channel mutex until the sender is seen, messages arrive, the sender is judged
        /// gone, or a stop is requested. It never returns for any other reason.
        /// </summary>
        private WaitLoopCoreResult WaitLoopCore(bool senderPreviouslyAlive)
        {
            logger.Log("Waiting for sender to first come on-line / go off-line");
            // Each pass that takes the mutex at once with an empty queue counts as one vote for
            // "disconnected". Only after MAX_WAITS_FOR_SENDER such passes (3), with about 200 ms
            // sleeps between them, is the sender declared gone. That is roughly 400 ms of waiting
            // after a run of free, empty checks.
            int numTimesToAssumeDisconnected = 0;           // we've been seeing false disconnects, so now we wait n times until for the timeout to expire before assuming disconnected

            while (true)
            {
                logger.Log("Top of loop");

                WaitHandleResult result = WaitHandleResult.Failed;

                // first check to see if we've got the mutex straight away; if we do, that means the sender's gone away
                // and if we don't, we should wait until we get it, or for a timeout to expire

                // mutex with 0 timeout means return to us immediately whether or not the mutex was acquired (no waiting)
                result = MutexExtensions.SafeWaitOne(this.channelMutex, 0);

                // release the mutex if we got it
                if (result == WaitHandleResult.Acquired)
                {
                    // A zero-timeout acquire that succeeds must be released straight away.
                    // Otherwise the receiver would keep holding the channel mutex and every later
                    // check would see the sender as absent.
                    this.channelMutex.ReleaseMutex();
                }

                if (result == WaitHandleResult.TimedOut)
                {
                    this.logger.Log("Didn't get the mutex right away; that means the other end is alive");
                    return WaitLoopCoreResult.SenderAlive;
                }

                // We do have the mutex; but there could be messages waiting, in which case we should keep going without sleeping - the sender could have sent a message and disconnected right
                // after we returned from dequeueing and handling the message(s), but before we could get the mutex again
                if (this.queue.AreMessagesAvailable() == true)
                {
                    this.logger.Log("Got the mutex right away and there are waiting messages; that means the other end is alive");
                    return WaitLoopCoreResult.MessagesWaiting;
                }

                // To not end up chewing up some CPU in a busy loop, wait on the manual reset event to expire
                numTimesToAssumeDisconnected++;

                // A free mutex before the sender has ever been seen just means it has not
                // connected yet. So disconnect is reported only when senderPreviouslyAlive is
                // true, and the loop otherwise keeps polling every second.
                if (senderPreviouslyAlive == true && numTimesToAssumeDisconnected >= MAX_WAITS_FOR_SENDER)
                {
                    this.logger.Log("Got the mutex right away, no messages waiting, and we previously had messages; that means the sender has died");
                    return WaitLoopCoreResult.SenderDisconnected;
                }

                // The short 200 ms interval detects a disconnect quickly. The 1000 ms interval
                // limits polling while waiting for a sender to first connect.
                int timeout = senderPreviouslyAlive ? WAIT_FOR_SENDER_DISCONNECT_TIMEOUT_MS : WAIT_FOR_SENDER_CONNECT_TIMEOUT_MS;
                logger.Log("Sleeping and will attempt to get mutex again... ZZZzzzzzzz [" + timeout + "ms]");

                DateTime start = DateTime.Now;
                result = MutexExtensions.SafeWaitOne(this.exitWaitLoopSignal, timeout);
                double actualTime = (DateTime.Now - start).TotalMilliseconds;

                if (actualTime > timeout*1.1)
                    logger.Log("SLEPT FOR TOO LONG! Expected=" + timeout + ", actual=" + actualTime, LoggerSeverity.Error);

                // Any result other than a timeout, including a failed wait on a disposed event, is
                // treated as a stop request.
                if (result != WaitHandleResult.TimedOut)
                {
                    // the exit event was set, we've been told to stop
                    this.logger.Log("We've been told to stop listening while waiting for sender to start; breaking from loop", LoggerSeverity.Information);
                    return WaitLoopCoreResult.StopReceived;
                }

                // otherwise we've timed-out and must wait on the mutex again

                logger.Log("Going to continue the loop again");
            }
        }

        /// <summary>
        /// The queue is drained on the wait thread only. MessageReceived handlers therefore run on
        /// that thread, one after another, and a slow handler delays detection of disconnects and
        /// stops.
        /// </summary>
        private int CheckForMessages()
        {
            if (Thread.CurrentThread != this.waitLoopThread)
            {
                logger.Log("Called on the wrong thread " + Thread.CurrentThread.Name + ", expecting " + this.waitLoopThread.Name, LoggerSeverity.Error);
                System.Diagnostics.Debug.Assert(false, "Can't call CheckForMessages on any thread other than the main wait thread");
            }

            int numMessagesHandled = 0;

            // drain the queue of any waiting messages
            string[] messages = this.queue.DequeueAllMessages();
            
            // A null or empty result is allowed; nothing is raised and 0 is returned.
            if (messages != null && messages.Length > 0)
            {
                logger.Log("Found " + messages.Length + " messages; going to raise events");
                foreach (string message in messages)
                {
                    numMessagesHandled++;
   
                    // raise the event with the message now we've retrieved a message
                    logger.Log("Got message '" + message + "'; about to send it onwards", LoggerSeverity.Information);
                    RaiseMessageReceived(message);
                }
            }
            else
            {
                logger.Log("No messages were found :-(");
            }

            return numMessagesHandled;
        }

        #endregion

        #region Helper functions

        private void RaiseSenderDisconnected()
        {
            this.logger.Log("Raising the SenderDisconnected event; current state = " + this.stateMachine.CurrentState);
            // The delegate is copied first, so a subscriber removed on another thread between the
            // null test and the call cannot cause a null invocation.
            var handlers = SenderDisconnected;
            if (handlers != null)
                handlers(this, EventArgs.Empty);
        }

        private void RaiseMessageReceived(string message)
        {
            this.logger.Log("Raising the MessageReceived event; current state = " + this.stateMachine.CurrentState);
            var handlers = MessageReceived;
            if (handlers != null)
                handlers(this, new MessageReceivedEventArgs(message));
        }

        private void RaiseFailed()
        {
            this.logger.Log("Raising the Failed event; current state = " + this.stateMachine.CurrentState);
            var handlers = Failed;
            if (handlers != null)
                handlers(this, EventArgs.Empty);
        }

        private void RaiseStopped()
        {
            this.logger.Log("Raising the Stopped event; current state = " + this.stateMachine.CurrentState);
            var handlers = Stopped;
            if (handlers != null)
                handlers(this, EventArgs.Empty);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Removes all unmanaged resources
        /// </summary>
        public void Dispose()
        {
            // The public path passes false, so an ObjectDisposedException while stopping is logged
            // as an error. The finalizer passes true and logs it only as information.
            Dispose(false);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose that can be called from the public interface of from the finaliser (passing 'true')
        /// </summary>
        /// <param name="isFinalizing">If true, an exception while stopping is logged as information only</param>
        private void Dispose(bool isFinalizing)
        {
            this.logger.Log("isFinalizing = " + isFinalizing + ", currentState = " + this.stateMachine.CurrentState);

            if (isFinalizing == true)
                this.logger.Log("Exceptions are expected if some items are already disposed...");

            // wait until the wait thread has left 'Starting'; once 'Disposed', it can't go to 'Running'
            while (this.stateMachine.CurrentState == SenderReceiverStateMachineState.Starting)
                Thread.Sleep(1);
            
            // only dispose if we're not already going; we set the state to disposed right away because:
            //  - Being in the 'disposed' state means that private code won't try and re-dispose us
            //  - The API user should not call any API after having disposed 
            lock (this)
            {
                // Disposed is a sink state, so a second Dispose or the finalizer returns here.
                // Moving to Disposed first also makes the loop condition false for a running wait
                // thread.
                if (this.stateMachine.CurrentState == SenderReceiverStateMachineState.Disposed)
                {
                    this.logger.Log("Already disposing or disposed; returning immediately");
                    return;
                }
                else
                {
                    this.logger.Log("Setting isDisposed flag so nobody else tries to dispose the object");
                    this.stateMachine.GoToState(SenderReceiverStateMachineState.Disposed);
                }
            }

            // ask the thread to stop and wait for it to stop (if it's running)
            try
            {
                // This blocks until the wait thread and its exit handler finish, so resources are
                // not freed while they still use them. If the events are already disposed, an
                // ObjectDisposedException is only logged.
                this.Stop();
            }
            catch (ObjectDisposedException)
            {
                this.logger.Log("Exception trying to set the stop listening event because it is already disposed", isFinalizing ? LoggerSeverity.Information : LoggerSeverity.Error);
            }

            // now cleanup internal resources
            CleanupResources();
        }

        #endregion

        #region Finalize

        /// <summary>
        /// Ensuring the object has been disposed so clients don't need to call from applications
        /// </summary>
        ~MessageReceiver()
        {
            this.logger.Log("Finalizing...");
            Dispose(true);
        }

        #endregion

        #region Public properties

        public SenderReceiverStateMachineState CurrentState
        {
            get
            {
                return this.stateMachine.CurrentState;
            }
        }

        #endregion
    }
}
