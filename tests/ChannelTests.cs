namespace Agent.Messaging.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Xunit;
    using State = SenderReceiverStateMachineState;

    public class ChannelTests
    {
        private const int TimeoutMs = 10000;

        /// <summary>
        /// Records what a receiver reports: its messages in order, and a signal for each event.
        /// </summary>
        private class Recorder
        {
            public readonly List<string> Messages = new List<string>();
            public readonly AutoResetEvent MessageReceived = new AutoResetEvent(false);
            public readonly AutoResetEvent SenderDisconnected = new AutoResetEvent(false);
            public readonly AutoResetEvent Stopped = new AutoResetEvent(false);

            public Recorder(MessageReceiver receiver)
            {
                receiver.MessageReceived += (s, e) =>
                {
                    lock (Messages)
                        Messages.Add(e.Message);
                    MessageReceived.Set();
                };
                receiver.SenderDisconnected += (s, e) => SenderDisconnected.Set();
                receiver.Stopped += (s, e) => Stopped.Set();
            }
        }

        private static string NewChannel()
        {
            return Guid.NewGuid().ToString();
        }

        [Fact]
        public void MessagesArriveOnceInOrder()
        {
            string channel = NewChannel();
            var receiver = new MessageReceiver(channel);
            var sender = new MessageSender(channel);
            var recorder = new Recorder(receiver);

            receiver.Start();
            sender.Start();
            sender.SendMessage("first");
            sender.SendMessage("second");
            sender.SendMessage("third");
            sender.Stop();

            Assert.True(recorder.SenderDisconnected.WaitOne(TimeoutMs));
            Assert.Equal(new[] { "first", "second", "third" }, recorder.Messages);
            receiver.Dispose();
            sender.Dispose();
        }
    }
}
