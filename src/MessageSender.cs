namespace Agent.Messaging
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Sends text messages to a receiver on the same channel name. A worker thread drains a local
    /// queue into the shared MessageQueue while holding the channel mutex. States run
    /// Uninitialized, Initialized, Starting, Running, then Stopping or Error, and finally Disposed.
    /// </summary>
    public class MessageSender : IDisposable
    {
        private const int INITIAL_TIMEOUT_MS       = 1000;
        private const int REACQUIRE_TIMEOUT_MS     = 1000;
        /// <summary>
        /// Zero makes Sleep yield the rest of the time slice, which gives the receiver a chance to
        /// take the mutex between batches.
        /// </summary>
        private const int WAIT_TO_REACQUIRE_MUTEX_MS = 0;

        private StateMachineHelper<SenderReceiverStateMachineState> stateMachine;

        private AutoResetEvent messagesToBeSent = null;
        private ManualResetEvent exitSendLoopSignal = null;
        private ManualResetEvent sendLoopTerminatedSignal = null;

        private Queue<MessageWrapper> queuedMessages;

        private MessageQueue queue;
        private Mutex channelMutex;
        private string channelName;
        private int instanceId;

        private Thread sendingThread = null;
        private static int nextThreadId = 0;
        private static int nextInstanceId = 0;
        /// <summary>
        /// Guards the static counters shared by every instance and thread.
        /// </summary>
        private static object staticLockObject = typeof(MessageSender);

        private DetailedLogger logger;
        /// <summary>
        /// Written by the send thread and read by the exit handler only after Join, so the handler
        /// always sees the final value.
        /// </summary>
        private SenderReceiverStateMachineState sendThreadExitState;

        private static Dictionary<SenderReceiverStateMachineState, IEnumerable<SenderReceiverStateMachineState>> allowedTransitions;
        private static IEnumerable<SenderReceiverStateMachineState> sinkStates;

        /// <summary>
        /// Constructor, taking a channel name (a GUID is recommended)
        /// to set up two way communication with a MessageReceiver
        /// with the same name
        /// </summary>
        /// <param name="channelName"></param>
        public MessageSender(string channelName)
        {
            lock(staticLockObject)
            {
                // Gives each instance a distinct suffix, so logs from several senders on one
                // channel can be told apart.
                this.instanceId = nextInstanceId++;
            }

            this.stateMachine = new StateMachineHelper<SenderReceiverStateMachineState>(
                allowedTransitions,
                sinkStates,
                SenderReceiverStateMachineState.Uninitialized,
                true);

            this.channelName = channelName;
            this.logger      = new DetailedLogger(channelName + "_" + this.instanceId);
            this.logger.Log("Starting up... ");

            try
            {
                // Create a mutex object; initially available
                this.channelMutex = new Mutex(false, channelName + "_channel_mutex");

                // Open the message queue shared with the other channel party
                this.queue = MessageQueue.OpenQueue(channelName + "_q");

                // We use a simple event flag to indicate the presence of messages to be sent
                this.messagesToBeSent = new AutoResetEvent(false);

                // Signal asking the send loop to exit
                this.exitSendLoopSignal = new ManualResetEvent(false);

                // Set once the send loop has terminated
                this.sendLoopTerminatedSignal = new ManualResetEvent(false);

                // ... and a queue of messages yet to be sent, which grows and shrinks as messages are enqueued
                // and removed
                this.queuedMessages = new Queue<MessageWrapper>();
            }
            catch
            {
                this.logger.Log("Hit exception during construction... cleaning up", LoggerSeverity.Error);
                // Disposes whatever was created before the failure, so a failed constructor leaves
                // nothing open.
                CleanUpResources();
                this.stateMachine.GoToState(SenderReceiverStateMachineState.Error);
                throw;
            }

            this.stateMachine.GoToState(SenderReceiverStateMachineState.Initialized);
            this.logger.Log("Constructed OK");
        }

        /// <summary>
        /// Cleans up all resources currently claimed by the object, idempotently
        /// </summary>
        private void CleanUpResources()
        {
            // No more logging when we're in final cleanup mode
            if(this.logger != null && ! this.stateMachine.IsInState(SenderReceiverStateMachineState.Disposed))
                this.logger.Log("Cleaning up...");

            // Release the mutex
            if(this.channelMutex != null) this.channelMutex.Dispose();
            this.channelMutex = null;

            // Close the queue.
            if(this.queue != null)this.queue.Dispose();
            this.queue = null;

            // Close all flags
            if(this.messagesToBeSent != null) this.messagesToBeSent.Dispose();
            this.messagesToBeSent = null;

            if(this.exitSendLoopSignal != null) this.exitSendLoopSignal.Dispose();
            this.exitSendLoopSignal = null;

            if(this.sendLoopTerminatedSignal != null) this.sendLoopTerminatedSignal.Dispose();
            this.sendLoopTerminatedSignal = null;
            
            this.queuedMessages = null;

        }

        /// <summary>
        /// Kick off the send loop and start the worker thread
        /// </summary>
        public void Start()
        {
            this.logger.Log("Starting; current state is " + this.stateMachine.CurrentState);

            // Go to the starting state, or do nothing if we're already running or in progress
            lock(this)
            {
                // Returns early when already Starting or Running, so a second Start never starts
                // the thread twice.
                if( this.stateMachine.IsInState(SenderReceiverStateMachineState.Starting, SenderReceiverStateMachineState.Running) )
                    return;

                this.stateMachine.GoToState(SenderReceiverStateMachineState.Starting);
            }

            // A Thread object cannot be restarted, so a new one is created once the old loop has
            // ended.
            if(this.sendingThread == null || ! this.sendingThread.IsAlive)
            {
                this.logger.Log ("Creating main send thread object");
                this.sendingThread = new Thread(MessageSendLoop);
            }

            this.logger.Log ("Kicking off the main send thread");

            // Both signals are manual-reset and would otherwise stay set from the previous run.
            this.exitSendLoopSignal.Reset();
            this.sendLoopTerminatedSignal.Reset();

            // Overwritten by the loop; a value still left at Starting reaches the handler's
            // default branch.
            this.sendThreadExitState = SenderReceiverStateMachineState.Starting;
            this.sendingThread.Start();

            // Start a utility thread that will wait on the send thread
            // terminating its loop, and which will update the state machine
            // accordingly.
            (new Thread(SendThreadExitHandler)).Start();
        }

        /// <summary>
        /// Gets kicked off (in a new thread) when the sending thread leaves its main loop
        /// We need to:
        /// 1) get state to Error or Initialized, as appropriate
        /// 2) raise the Failed or Stopped event as needed
        /// 3) signal (set an event) that the send loop has terminated
        /// </summary>
        /// <param name="state"></param>
        private void SendThreadExitHandler(object state)
        {
            lock(staticLockObject)
            {
                Thread.CurrentThread.Name = "loop exit handler " + nextThreadId++;
            }

            this.logger.Log ("Waiting for main wait loop to terminate... joining " + this.sendingThread.Name);
            // Blocks until the send loop returns; state and events are updated only after this
            // point.
            this.sendingThread.Join();
            this.logger.Log ("Joined! Current state is " + this.stateMachine.CurrentState +
                " and thread exit state was " + this.sendThreadExitState);

            // Set the state machine based on our best knowledge of how and why the thread exited
            lock(this)
            {
                switch(this.sendThreadExitState)
                {
                    case SenderReceiverStateMachineState.Error:
                        this.logger.Log ("Thread ended with an error, going to error state", LoggerSeverity.Warning);
                        this.stateMachine.GoToState(SenderReceiverStateMachineState.Error);
                        break;

                    case SenderReceiverStateMachineState.Stopping:
                        this.logger.Log ("Thread ended because it was asked to stop, going to initialized state", LoggerSeverity.Trace);
                        this.stateMachine.GoToState(SenderReceiverStateMachineState.Initialized);
                        break;

                    default:
                        this.logger.Log ("Unknown thread exit value " + this.sendThreadExitState, LoggerSeverity.Error);
                        Debug.Assert(false, "Unknown thread exit value " + this.sendThreadExitState);
                        break;
                }

                // Indicate to anyone waiting in StopImpl that the send loop has terminated
                // (under the lock that Start takes, so a restart's reset always comes after it)
                this.sendLoopTerminatedSignal.Set();
            }

            // Raise the appropriate event
            switch(this.sendThreadExitState)
            {
                case SenderReceiverStateMachineState.Error:
                    RaiseFailed();
                    break;

                case SenderReceiverStateMachineState.Stopping:
                    RaiseStopped();
                    break;
            }

            this.logger.Log("Thread is exiting");
        }

        public void StopAsync()
        {
            Stop(false);
        }

        public void Stop()
        {
            Stop(true);
        }

        private void Stop(bool waitUntilStopped)
        {
            this.logger.Log("Stopping... wait=" + waitUntilStopped);

            // Stop waits for this thread to finish, so waiting from the thread itself could never
            // return.
            if(waitUntilStopped && Thread.CurrentThread == this.sendingThread)
            {
                this.logger.Log("Can't call from the main loop thread; it might deadlock", LoggerSeverity.Error);
                Debug.Assert(false, "Can't call Stop from the main loop thread; will deadlock");
            }

            if(waitUntilStopped) StopImpl();
            else  ThreadPool.QueueUserWorkItem(param => StopImpl());

        }


        private void StopImpl()
        {
            // Wait until the thread no longer tells us it's starting... the idea is that
            // we'll be past that point in the thread once state transitions to Running
            while(this.CurrentState == SenderReceiverStateMachineState.Starting)
                Thread.Sleep(1);

            lock(this)
            {
                // Nothing to do if we're already stopping or not running at all
                if( this.stateMachine.CanGoToState(SenderReceiverStateMachineState.Stopping) &&
                    this.stateMachine.IsInState(SenderReceiverStateMachineState.Stopping, SenderReceiverStateMachineState.Uninitialized, SenderReceiverStateMachineState.Initialized) )
                    return;

                // No run has ever started, so there is no send loop to stop or wait for
                if(this.sendingThread == null)
                    return;

                // When the thread is already dead, the state is left unchanged, but STOP is still
                // queued and the wait below still happens.
                if(this.sendingThread.IsAlive)
                    this.stateMachine.GoToState(SenderReceiverStateMachineState.Stopping);
            }

            // Send the STOP message; the send loop will process it and exit
            this.logger.Log ("Sending STOP message to the sending thread; it should terminate itself");
            // STOP goes through the same queue as user messages, so every message queued before it
            // is sent first.
            SendMessage(new MessageWrapper(MessageType.StopMessage));

            // Wait until the exit handler signals that the send loop has terminated
            this.logger.Log ("Waiting until the thread stopped event is set...");
            // Set by SendThreadExitHandler; when no run has ever started, Stop has returned above.
            this.sendLoopTerminatedSignal.WaitOne();
            this.logger.Log (".. and done waiting!");
        }

        /// <summary>
        /// This is the actual sending loop
        /// </summary>
        private void MessageSendLoop()
        {
            lock(staticLockObject)
            {
                Thread.CurrentThread.Name = "send thread " + nextThreadId++;
            }

            this.stateMachine.GoToState (SenderReceiverStateMachineState.Running);

            // It's arguably easier to assume that leaving the loop or hitting exceptions means we've got an
            // error here, and only setting the thread exit state to "OK" when we leave the thread safely,
            // so most of the errors inside this routine don't individually set thread state
            this.sendThreadExitState = SenderReceiverStateMachineState.Error;

            this.logger.Log ("About to wait on mutex with an initial timeout");
            // The sender holds the mutex while idle and releases it only after a batch, which
            // tells the receiver that messages are ready.
            WaitHandleResult result = this.channelMutex.SafeWaitOne(INITIAL_TIMEOUT_MS);

            if(result != WaitHandleResult.Acquired)
            {
                this.logger.Log ("Can't acquire own mutex; bailing... ", LoggerSeverity.Error);
                return;
            }

            // OK, we've got the mutex... start the loop
            this.logger.Log ("About to start the main loop");

            while(true)
            {
                // Wait for an event that says we have one or more messages in the queue
                this.logger.Log ("About to wait indefinitely for the pending message flag");
                // An auto-reset event: several Set calls before this wait wake the loop only once,
                // so the whole queue is drained on each wake.
                result = this.messagesToBeSent.SafeWaitOne(Timeout.Infinite);

                if(result != WaitHandleResult.Acquired)
                {
                    this.logger.Log ("Couldn't acquire handle; bailing", LoggerSeverity.Error);
                    break;
                }

                // Someone has flagged us that there are messages queued up to be sent... it should be safe to proceed
                this.logger.Log ("There are one or more messages in the queue", LoggerSeverity.Information);

                // Make a copy from the queue of whatever data is currently there,
                // so we can manage another message while we're still sending data
                MessageWrapper[] data;

                // Memory barrier protected by the lock statement
                lock(this)
                {
                    this.logger.Log ("There are " + this.queuedMessages.Count + " messages pending; making local copy");
                    // Copy and clear under the lock, so senders can enqueue while this batch is
                    // being written to the shared queue.
                    data = new MessageWrapper[this.queuedMessages.Count];
                    this.queuedMessages.CopyTo(data, 0);
                    this.queuedMessages.Clear();
                }

                foreach(var messageWrapper in data)
                {
                    // Special case for message type... Stop
                    if(messageWrapper.MessageType == MessageType.StopMessage)
                    {
                        this.logger.Log ("Processed STOP message; going to wind down the send loop", LoggerSeverity.Trace);
                        this.sendThreadExitState = SenderReceiverStateMachineState.Stopping;
                        // Messages after STOP in the same batch are dropped.
                        break;
                    }

                    var message = messageWrapper.UserMessage;
                    this.logger.Log ("About to send message '" + message + "'", LoggerSeverity.Information);
                    this.queue.EnqueueMessage(message);
                }

                this.logger.Log ("Releasing mutex to signal receiver that we have sent some messages...");
                // Released even when stopping, so the receiver still gets any messages sent before
                // STOP.
                this.channelMutex.ReleaseMutex();

                if(this.sendThreadExitState == SenderReceiverStateMachineState.Stopping)
                {
                    this.logger.Log("Breaking from main loop because we've been asked to stop");
                    break;
                }

                this.logger.Log ("Sleep() to let someone else take the mutex, if necessary Zzzz...");
                Thread.Sleep(WAIT_TO_REACQUIRE_MUTEX_MS);
                this.logger.Log ("Zzzz waking up, taking the mutex again");
                // If the receiver keeps the mutex longer than one second, the loop ends with
                // Error.
                result = this.channelMutex.SafeWaitOne(REACQUIRE_TIMEOUT_MS);

                if(result != WaitHandleResult.Acquired)
                {
                    this.logger.Log ("Can't re-acquire mutex fast enough; bailing...", LoggerSeverity.Error);
                    this.sendThreadExitState = SenderReceiverStateMachineState.Error;
                    break;
                }

            } // End of while(true)

            this.logger.Log("Thread is exiting with code " + this.sendThreadExitState);
        }

        #region Message passing

        private void SendMessage(MessageWrapper messageWrapper)
        {
            this.logger.Log ("About to queue up message of type " + messageWrapper.MessageType +
                " with message '" + (messageWrapper.UserMessage ?? "<null>") + "'", LoggerSeverity.Information);

            lock(this)
            {
                // Memory barrier via lock keyword
                this.queuedMessages.Enqueue(messageWrapper);
            }

            this.logger.Log ("About to set the event to awaken the send thread", LoggerSeverity.Information);                

            // This should always be safe from any state... when we Dispose, we free up the event,
            // but we don't call this method
            this.messagesToBeSent.Set();
        }

        public void SendMessage(string message)
        {
            this.logger.Log ("About to queue up message '" + message + "'", LoggerSeverity.Information);                

            // Messages are accepted only while Starting or Running; in any other state this
            // throws.
            if(! this.stateMachine.IsInState(SenderReceiverStateMachineState.Starting, SenderReceiverStateMachineState.Running))
                throw new InvalidOperationException("Sender is not currently running");

            SendMessage(new MessageWrapper(MessageType.UserMessage, message));
        }

        #endregion

        #region IDispose pattern

        public void Dispose()
        {
            // Passes false on the explicit path; the finalizer passes true.
            Dispose(false);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool isFinalizing)
        {
            this.logger.Log("isFinalizing = " + isFinalizing + ",  currentState = " + this.stateMachine.CurrentState);

            if(isFinalizing)
                this.logger.Log("Exceptions are expected if some items are already disposed...");

            // Wait until the thread has left Starting; once Disposed, it can't go to Running
            while(this.CurrentState == SenderReceiverStateMachineState.Starting)
                Thread.Sleep(1);

            // Go to the disposed state and if we were already there, shortcut out
            lock(this)
            {
                // Ensures only the first caller cleans up; later calls return at once.
                if(this.stateMachine.CurrentState == SenderReceiverStateMachineState.Disposed)
                {
                    this.logger.Log("Already disposing or disposed; returning immediately");
                    return;
                }
                this.logger.Log("Going to disposed state");
                this.stateMachine.GoToState(SenderReceiverStateMachineState.Disposed);
            }

            // Shut down the send thread
            try
            {
                // Waits for the loop to end before resources are freed, so the thread is not left
                // waiting on handles that are being disposed.
                Stop();
            }
            catch(ObjectDisposedException)
            {
                this.logger.Log(
                    "Exception trying to set the stop listening event because it is already disposed",
                    isFinalizing?LoggerSeverity.Trace : LoggerSeverity.Warning);
            }

            // Free up any unmanaged resources that we directly control
            CleanUpResources();
        }

        ~MessageSender()
        {
            // The logger is still used here, although other members may already have been
            // finalized.
            this.logger.Log ("Finalizing...");
            this.Dispose(true);
        }

        #endregion

        #region Failed and Stopped event

        private void RaiseFailed()
        {
            this.logger.Log("Raising the Failed event; current state = " + this.stateMachine.CurrentState);
            // Copy to a local so a handler removed on another thread between the check and the
            // call cannot cause a null call.
            EventHandler handler = Failed;
            if(handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler           Failed;

        private void RaiseStopped()
        {
            this.logger.Log("Raising the Stopped event; current state = " + this.stateMachine.CurrentState);
            EventHandler handler = Stopped;
            if(handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler           Stopped;

        #endregion
        
        #region Public Properties
        public SenderReceiverStateMachineState CurrentState
        {
            get { return this.stateMachine.CurrentState; }
        }
        #endregion

        static MessageSender()
        {
            allowedTransitions = new Dictionary<SenderReceiverStateMachineState, IEnumerable<SenderReceiverStateMachineState>>();
            allowedTransitions[SenderReceiverStateMachineState.Uninitialized] =
                new SenderReceiverStateMachineState[]
                    {
                        SenderReceiverStateMachineState.Initialized
                    };

            allowedTransitions[SenderReceiverStateMachineState.Initialized] =
                new SenderReceiverStateMachineState[]
                    {
                        SenderReceiverStateMachineState.Starting
                    };

            allowedTransitions[SenderReceiverStateMachineState.Starting] =
                new SenderReceiverStateMachineState[]
                    {
                        SenderReceiverStateMachineState.Running
                    };
            
            // No outgoing transitions are listed for Running; the code leaves it via Stopping,
            // Error or Disposed, which are the sink states.
            allowedTransitions[SenderReceiverStateMachineState.Running] =
                new SenderReceiverStateMachineState[0];

            allowedTransitions[SenderReceiverStateMachineState.Stopping] =
                new SenderReceiverStateMachineState[]
                    {
                        SenderReceiverStateMachineState.Initialized
                    };

            allowedTransitions[SenderReceiverStateMachineState.Error] =
                new SenderReceiverStateMachineState[]
                    {
                        SenderReceiverStateMachineState.Initialized
                    };

            // States that StateMachineHelper lets every state move to.
            sinkStates = new SenderReceiverStateMachineState[]
                {
                    SenderReceiverStateMachineState.Stopping,
                    SenderReceiverStateMachineState.Disposed,
                    SenderReceiverStateMachineState.Error
                };
        }
    }
}
