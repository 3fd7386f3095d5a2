/*
 * Runs MessageSender and MessageReceiver against each other in this process and checks what the
 * receiver reports and which states the ends pass through. Each test builds its ends on a fresh
 * Guid-named channel, starts and stops them, and waits on the events they raise rather than
 * sleeping. Recorder turns the receiver's MessageReceived, SenderDisconnected and Stopped events
 * into AutoResetEvents, plus a locked list the test thread reads. Every wait is bounded by
 * TimeoutMs, so a missed event fails an assertion instead of hanging the run.
 */
namespace Agent.Messaging.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Xunit;
    using State = SenderReceiverStateMachineState;

    public class ChannelTests
    {
        /// <summary>
        /// If a signal never comes, WaitOne returns false after this many milliseconds and the
        /// assertion fails.
        /// </summary>
        private const int TimeoutMs = 10000;

        /// <summary>
        /// Records what a receiver reports: its messages in order, and a signal for each event.
        /// </summary>
        private class Recorder
        {
            /// <summary>
            /// Filled from the receiver's event thread under a lock on the list itself, and read by
            /// the test thread.
            /// </summary>
            public readonly List<string> Messages = new List<string>();
            /// <summary>
            /// An AutoResetEvent resets after releasing one waiter, so two messages that land
            /// before a wait leave a single signal, not two.
            /// </summary>
            public readonly AutoResetEvent MessageReceived = new AutoResetEvent(false);
            public readonly AutoResetEvent SenderDisconnected = new AutoResetEvent(false);
            public readonly AutoResetEvent Stopped = new AutoResetEvent(false);

            public Recorder(MessageReceiver receiver)
            {
                receiver.MessageReceived += (s, e) =>
                {
                    lock (Messages)
                        Messages.Add(e.Message);
                    // Set only after the add, so a waiter woken here finds the message already in
                    // the list.
                    MessageReceived.Set();
                };
                receiver.SenderDisconnected += (s, e) => SenderDisconnected.Set();
                receiver.Stopped += (s, e) => Stopped.Set();
            }
        }

        /// <summary>
        /// A new name per test keeps tests apart, since queued messages outlive a closed queue (see
        /// MessageQueueTests).
        /// </summary>
        private static string NewChannel()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// The receiver starts first, three messages go out, and the sender stops; the test expects
        /// all three, once each and in order, by the time SenderDisconnected fires.
        /// </summary>
        [Fact]
        public void MessagesArriveOnceInOrder()
        {
            string channel = NewChannel();
            using (var sender = new MessageSender(channel))
            using (var receiver = new MessageReceiver(channel))
            {
                var recorder = new Recorder(receiver);
                receiver.Start();
                sender.Start();
                sender.SendMessage("first");
                sender.SendMessage("second");
                sender.SendMessage("third");
                sender.Stop();

                Assert.True(recorder.SenderDisconnected.WaitOne(TimeoutMs));
                Assert.Equal(new[] { "first", "second", "third" }, recorder.Messages);
            }
        }

        /// <summary>
        /// Stop returns the sender to Initialized and raises Stopped, and the same sender must then
        /// start and carry a message again.
        /// </summary>
        [Fact]
        public void SenderStopsAndStartsAgain()
        {
            string channel = NewChannel();
            using (var sender = new MessageSender(channel))
            {
                var stopped = new ManualResetEvent(false);
                sender.Stopped += (s, e) => stopped.Set();
                sender.Start();
                sender.Stop();
                Assert.True(stopped.WaitOne(TimeoutMs));
                Assert.Equal(State.Initialized, sender.CurrentState);

                sender.Start();
                // Running is reached after Start returns, so the test spins for it before calling
                // Start again.
                Assert.True(SpinWait.SpinUntil(() => sender.CurrentState == State.Running, TimeoutMs));
                // A Start on a sender already Running is expected to leave it working, as the send
                // below shows.
                sender.Start();
                using (var receiver = new MessageReceiver(channel))
                {
                    var recorder = new Recorder(receiver);
                    receiver.Start();
                    sender.SendMessage("after the restart");
                    sender.Stop();

                    // Only the message is awaited here, not the sender's disconnect.
                    Assert.True(recorder.MessageReceived.WaitOne(TimeoutMs));
                    Assert.Equal(new[] { "after the restart" }, recorder.Messages);
                }
            }
        }

        /// <summary>
        /// Neither end is ever started: sending is refused with InvalidOperationException, and
        /// Dispose still takes both ends to Disposed.
        /// </summary>
        [Fact]
        public void UnstartedEndsRefuseMessagesAndDispose()
        {
            string channel = NewChannel();
            var receiver = new MessageReceiver(channel);
            var sender = new MessageSender(channel);

            Assert.Throws<InvalidOperationException>(() => sender.SendMessage("too early"));

            receiver.Dispose();
            sender.Dispose();
            Assert.Equal(State.Disposed, receiver.CurrentState);
            Assert.Equal(State.Disposed, sender.CurrentState);
        }

        [Fact]
        public void ReceiverRestartedOnSenderDisconnectedGetsTheNextMessage()
        {
            string channel = NewChannel();
            var sender = new MessageSender(channel);
            var receiver = new MessageReceiver(channel);
            using (sender)
            using (receiver)
            {
                // Read inside the handler, to show the receiver sits in Disconnected while the
                // event runs.
                State stateWhenDisconnected = State.Uninitialized;
                EventHandler restart = null;
                restart = (s, e) =>
                {
                    // A caller restarts the receiver from the event, on the exit handler's thread.
                    stateWhenDisconnected = receiver.CurrentState;
                    // Unsubscribed before the restart, so the second disconnect does not restart
                    // the receiver again.
                    receiver.SenderDisconnected -= restart;
                    receiver.Start();
                };
                receiver.SenderDisconnected += restart;
                var recorder = new Recorder(receiver);

                receiver.Start();
                sender.Start();
                sender.SendMessage("before");
                sender.Stop();
                Assert.True(recorder.SenderDisconnected.WaitOne(TimeoutMs));
                Assert.Equal(State.Disconnected, stateWhenDisconnected);

                sender.Start();
                sender.SendMessage("after");
                sender.Stop();
                // The loop waits on the count rather than on one signal, since two Sets before a
                // WaitOne count as one.
                while (recorder.Messages.Count < 2)
                    Assert.True(recorder.MessageReceived.WaitOne(TimeoutMs));
                Assert.Equal(new[] { "before", "after" }, recorder.Messages);

                // The restarted loop still runs here, so Stop must wait for it to end.
                receiver.Stop();
                // Stop returns only once the state is back to Initialized.
                Assert.Equal(State.Initialized, receiver.CurrentState);
            }
            // Leaving the using block has disposed the receiver.
            Assert.Equal(State.Disposed, receiver.CurrentState);
        }

        [Fact]
        public void ReceiverStopsAndStopsAsync()
        {
            using (var receiver = new MessageReceiver(NewChannel()))
            {
                var recorder = new Recorder(receiver);
                receiver.Start();
                Assert.True(SpinWait.SpinUntil(() => receiver.CurrentState == State.Running, TimeoutMs));
                // A second Start while Running is expected to change nothing.
                receiver.Start();
                receiver.Stop();
                Assert.Equal(State.Initialized, receiver.CurrentState);
                // Waiting here also uses up this Stopped signal, so the wait after StopAsync
                // cannot be satisfied by it.
                Assert.True(recorder.Stopped.WaitOne(TimeoutMs));

                receiver.Start();
                receiver.StopAsync();
                Assert.True(recorder.Stopped.WaitOne(TimeoutMs));
                Assert.Equal(State.Initialized, receiver.CurrentState);

                // A handler may dispose the receiver that raised Stopped.
                var disposed = new ManualResetEvent(false);
                // This handler stays attached, so the using block's Dispose later runs on a
                // receiver that is already Disposed.
                receiver.Stopped += (s, e) => { receiver.Dispose(); disposed.Set(); };
                receiver.Start();
                receiver.StopAsync();
                Assert.True(disposed.WaitOne(TimeoutMs));
                Assert.Equal(State.Disposed, receiver.CurrentState);
            }
        }

        /// <summary>
        /// Twenty rounds of Start followed at once by Dispose on each end; the countdown of 40
        /// reaches zero only if every loop raises Stopped.
        /// </summary>
        [Fact]
        public void EndsDisposedRightAfterStartStopTheirLoops()
        {
            const int passes = 20;
            var stopped = new CountdownEvent(2 * passes);
            for (int i = 0; i < passes; i++)
            {
                string channel = NewChannel();
                var receiver = new MessageReceiver(channel);
                receiver.Stopped += (s, e) => stopped.Signal();
                receiver.Start();
                receiver.Dispose();

                var sender = new MessageSender(channel);
                sender.Stopped += (s, e) => stopped.Signal();
                sender.Start();
                sender.Dispose();
            }
            Assert.True(stopped.Wait(TimeoutMs));
        }

        /// <summary>
        /// The sender sends and stops before the receiver starts; the test expects both messages
        /// and a SenderDisconnected all the same.
        /// </summary>
        [Fact]
        public void ReceiverStartedLateGetsEarlierMessages()
        {
            string channel = NewChannel();
            using (var sender = new MessageSender(channel))
            using (var receiver = new MessageReceiver(channel))
            {
                var recorder = new Recorder(receiver);
                sender.Start();
                sender.SendMessage("one");
                sender.SendMessage("two");
                sender.Stop();

                receiver.Start();
                Assert.True(recorder.SenderDisconnected.WaitOne(TimeoutMs));
                Assert.Equal(new[] { "one", "two" }, recorder.Messages);
            }
        }

        /// <summary>
        /// A second sender on a channel the first already holds raises Failed and ends in Error.
        /// </summary>
        [Fact]
        public void SenderOnAHeldChannelFails()
        {
            string channel = NewChannel();
            using (var first = new MessageSender(channel))
            using (var second = new MessageSender(channel))
            {
                var failed = new ManualResetEvent(false);
                second.Failed += (s, e) => failed.Set();
                first.Start();
                // There is no timeout here, so this spins until the first sender is Running and
                // holds the channel.
                SpinWait.SpinUntil(() => first.CurrentState == State.Running);

                second.Start();
                Assert.True(failed.WaitOne(TimeoutMs));
                Assert.Equal(State.Error, second.CurrentState);
            }
        }
    }
}
