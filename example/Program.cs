// The app's part of a channel: a sender and a receiver on one channel in this process, each
// message from the command line sent through it and printed as the receiver reports it.
namespace Agent.Messaging.Example
{
    using System;
    using System.Threading;

    public static class Program
    {
        public static void Main(string[] args)
        {
            // The log is left in the application's isolated storage.
            DetailedLogger.LogFileName = "example.log";
            var disconnected = new ManualResetEvent(false);

            var receiver = new MessageReceiver("example_channel");
            var sender = new MessageSender("example_channel");
            receiver.MessageReceived += (s, e) => Console.WriteLine("Received: " + e.Message);
            receiver.SenderDisconnected += (s, e) =>
            {
                Console.WriteLine("Sender disconnected");
                disconnected.Set();
            };

            receiver.Start();
            sender.Start();
            foreach (string message in args)
            {
                Console.WriteLine("Sending: " + message);
                sender.SendMessage(message);
            }
            sender.Stop();
            Console.WriteLine("Sender stopped");

            // A receiver that never saw the sender holding the channel does not report it gone.
            if (!disconnected.WaitOne(5000))
                Console.WriteLine("The receiver did not see the sender");

            receiver.Dispose();
            sender.Dispose();
            DetailedLogger.Close();
        }
    }
}
