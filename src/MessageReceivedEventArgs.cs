/*
 * Event data carrying one message string, set by the constructor and read-only to callers.
 */
namespace Agent.Messaging
{
    using System;

    public class MessageReceivedEventArgs : EventArgs
    {
        private string message;

        public string Message
        {
            get { return this.message; }
            // Only the constructor sets the message, so it never changes afterward.
            private set { this.message = value; }
        }

        public MessageReceivedEventArgs(string message)
        {
            Message = message;
        }
    }
}
