/*
 * Checks MessageQueue: OpenQueue by name, first-in first-out order, refusal after Dispose, and
 * messages that outlive a disposed queue object.
 */
namespace Agent.Messaging.Tests
{
    using System;
    using Xunit;

    public class MessageQueueTests
    {
        [Fact]
        public void MessagesLeaveFirstInFirstOut()
        {
            // While a queue is open, OpenQueue returns that same object for its name; an empty
            // queue gives null from DequeueMessage.
            var queue = MessageQueue.OpenQueue(Guid.NewGuid().ToString());
            Assert.Same(queue, MessageQueue.OpenQueue(queue.Name));
            Assert.False(queue.AreMessagesAvailable());
            Assert.Null(queue.DequeueMessage());

            queue.EnqueueMessage("one");
            queue.EnqueueMessage("two");
            queue.EnqueueMessage("three");
            Assert.True(queue.AreMessagesAvailable());
            Assert.Equal("one", queue.DequeueMessage());
            // DequeueAllMessages returns the rest in order and leaves the queue empty.
            Assert.Equal(new[] { "two", "three" }, queue.DequeueAllMessages());
            Assert.False(queue.AreMessagesAvailable());
            queue.Dispose();
        }

        [Fact]
        public void MessagesOutliveAClosedQueue()
        {
            string name = Guid.NewGuid().ToString();
            var queue = MessageQueue.OpenQueue(name);
            queue.EnqueueMessage("kept");
            queue.Dispose();
            // A disposed queue object throws ObjectDisposedException instead of touching the
            // queue.
            Assert.Throws<ObjectDisposedException>(() => queue.EnqueueMessage("late"));
            Assert.Throws<ObjectDisposedException>(() => queue.AreMessagesAvailable());
            Assert.Throws<ObjectDisposedException>(() => queue.DequeueAllMessages());

            var reopened = MessageQueue.OpenQueue(name);
            // After Dispose, OpenQueue returns a new object, yet the message queued earlier is
            // still there.
            Assert.NotSame(queue, reopened);
            Assert.Equal("kept", reopened.DequeueMessage());
            reopened.Dispose();
        }
    }
}
