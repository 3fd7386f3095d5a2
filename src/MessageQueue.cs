/**
 * The MessageQueue class can be used to pass string messages between apps or threads. 
 * It uses an IsolatedStorage file, a named mutex, and a stream to transport arbitrary
 * text messages between other classes.
 *
 * The message queue makes no assumption at all about the string data structures contents;
 * each message is written as one line of text, and the first sent is the first received.
 */

using System;
using System.IO.IsolatedStorage;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Agent.Messaging
   {
   /// <summary>
   /// Instances are shared per name through OpenQueue; the static lists are not locked, so opening
   /// and disposing queues should stay on one thread.
   /// </summary>
   internal class MessageQueue : IDisposable
      {
      #region Static data members and methods used by the private constructor

      // Keep a list of all queues, so if an app accidentally creates the same
      // queue twice we can return the same object twice...
      static private List<MessageQueue> allQueues = new List<MessageQueue>();
      static private List<string> closedQueues = new List<string>();
      static private DetailedLogger staticLogger = new DetailedLogger("MessageQueue_Static");

      #endregion


      #region Properties
      internal string Name
         { get; private set; }
      #endregion


      private DetailedLogger logger;

      #region Constructor and new queue factory method
      /// <summary>
      /// Finds or creates a queue of the specified name.  The names of Mutexes and Files
      /// are derived off of that name so the parameter 'queueName' determines the file and Mutex
      /// name to assign the queue.
      /// </summary>
      /// <param name="queueName">The name of the queue.</param>
      internal static MessageQueue OpenQueue(string queueName)
         {
         staticLogger.Log("Trying to open queue " + queueName);
         // Returning the existing instance means two callers asking for the same name share one
         // mutex and one stream, and closing it closes it for both.
         MessageQueue foundQueue = allQueues.FirstOrDefault(x => x.Name == queueName);
         if (foundQueue != null)
            {
            staticLogger.Log("Found queue " + queueName + ", isDisposed = " + foundQueue.isDisposed);
            Debug.Assert(!foundQueue.isDisposed);
            return foundQueue;
            }

         staticLogger.Log("Creating new queue " + queueName);
         if (closedQueues.Contains(queueName))
            {
            staticLogger.Log("This queue existed previously " + queueName);
            }
         foundQueue = new MessageQueue(queueName);

         allQueues.Add(foundQueue);
         staticLogger.Log("Added " + queueName + " to all queues and returning it");
         return foundQueue;
         }


      private MessageQueue(string queueName)
         {
         logger = new DetailedLogger(queueName);
         logger.Log("Constructor", LoggerSeverity.Information);

         // We have to dispose all resources in the catch block
         // in case exceptions are thrown in the constructor...
         // as per http://msdn.microsoft.com/en-us/library/0b1bf3y3.aspx
         IsolatedStorageFile fileForApp = null;
         try
            {
            Name = queueName;

            // The mutex name is built from the queue name, so every queue of the same name in any
            // process contends on the same mutex; it starts unowned.
            queueMutex = new Mutex(false, queueName + "_queue_mutex");
            fileForApp = IsolatedStorageFile.GetUserStoreForApplication();
            // OpenOrCreate keeps messages left in the file by an earlier session; ReadWrite
            // sharing lets another holder of the same queue open the file too.
            messageStream = fileForApp.OpenFile(
               queueName + "_message_file.txt",
               FileMode.OpenOrCreate,
               FileAccess.ReadWrite,
               FileShare.ReadWrite);
            }
         catch
            {
            // Fields may be partly set when the constructor throws; each one is disposed and
            // cleared before the exception is rethrown.
            if (queueMutex != null) queueMutex.Dispose();
            queueMutex = null;

            if (fileForApp != null) fileForApp.Dispose();               // dispose resources right away...
            if (messageStream != null) messageStream.Dispose();
            messageStream = null;
            throw;
            }
         }
      #endregion

      /// <summary>
      /// Closes the queue (same as Dispose()).
      /// </summary>
      internal void Close()
         {
         Dispose();
         }


      /// <summary>
      /// Appends a message to the end of the message queue file; note that this queue doesn't apply any
      /// special formatting to the message stream or require any special contents - raw text is assumed.
      /// </summary>
      /// <param name="message"> Message must be utf8 only and the more compact the better. Watch out for un-escaped
      ///                        xml - as well as overly large xml (in terms of the queue and the queue reader)</param>
      internal void EnqueueMessage(string message)
         {
         if (isDisposed)
            {
            throw new ObjectDisposedException("this");
            }

         lock (this)
            {
            try
               {
               // The instance lock guards threads in this process; the named mutex guards the file
               // against other holders of the same queue name.
               queueMutex.WaitOne();

               // Seek to the end of the file...
               messageStream.Seek(0, SeekOrigin.End);
               // The writer is not disposed, because disposing it would close the shared message
               // stream.
               StreamWriter writer = new StreamWriter(messageStream);
               // Each message is written as one line...
               writer.WriteLine(message);
               // Writers keep a buffer and won't actually release the data until either the buffer fills
               // or is flushed, so we flush to make the message available right away...
               writer.Flush();
               }
            finally
               {
               queueMutex.ReleaseMutex();
               }
            // MSDN explicitly suggests that:   Generally, it is good practice to acquire any locks in a consistent order
            //                                  to avoid deadlocks.  Sometimes if you cannot acquire all of the needed locks,
            //                                  you should release the locks, sleep, and try again.
            // See:  http://msdn.microsoft.com/en-us/library/ms173179.aspx
            }
         }


      /// <summary>
      /// Tests whether any messages are waiting in the queue.
      /// </summary>
      /// <returns>Returns true if the queue is not empty.</returns>
      internal bool AreMessagesAvailable()
         {
         if (isDisposed)
            {
            throw new ObjectDisposedException("this");
            }

         try
            {
            queueMutex.WaitOne();

            // A length of zero means the file is empty...
            if (messageStream.Length > 0)
               {
               return true;
               }

            return false;
            }
         finally
            {
            queueMutex.ReleaseMutex();
            }
         }


      /// <summary>
      /// Read and remove the next available message in the queue.
      /// </summary>
      /// <returns>The next available message string (or null, if none available)</returns>
      internal string DequeueMessage()
         {
         string[] messages = DequeueMessageList(false);
         if (messages == null || messages.Length == 0)
            {
            return null;
            }
         else
            {
            return messages[0];
            }
         }

      internal string[] DequeueAllMessages()
         {
         return DequeueMessageList(true);
         }


      private string[] DequeueMessageList(bool retrieveAll)
         {
         if (isDisposed)
            {
            throw new ObjectDisposedException("this");
            }

         // ReadLine() returns null when EOF is seen on the stream.
         string firstMessage = null;
         string remainingMessages = null;
         try
            {
            // A length of zero means the file is empty; an exception can be thrown if we don't do this...
            queueMutex.WaitOne();
            // Reading only runs when the file is non-empty; an empty queue leaves firstMessage
            // null and the method returns null.
            if (messageStream.Length > 0)
               {
               // Seek to the beginning of the file for a complete dump of the entire queue...
               messageStream.Seek(0, SeekOrigin.Begin);

               StreamReader reader = new StreamReader(messageStream);
               if (retrieveAll)
                  {
                  firstMessage = reader.ReadToEnd();
                  // When retrieving all, an empty remainder truncates the file to zero length.
                  remainingMessages = "";
                  }
               else
                  {
                  // Now read the first "message" which is any string upto a CRLF token or the end of the file...
                  // The remainder of the message queue file is everything after the CRLF token.
                  firstMessage = reader.ReadLine();
                  // Everything after the first line is kept and written back to the start of the
                  // file, so the queue is rewritten on every dequeue; cost grows with queue size.
                  remainingMessages = reader.ReadToEnd();
                  }

               // Go back to the beginning of the file...
               messageStream.Seek(0, SeekOrigin.Begin);

               // Rewrite the file with only the remaining messages, so the queue shrinks automatically...
               StreamWriter writer = new StreamWriter(messageStream);
               // Writes the "new" file that consists of all non-first messages (which if there are none leaves a blank file)
               writer.Write(remainingMessages);
               // Shorten the file by truncating it at the last character of the string just written into the file
               messageStream.SetLength(remainingMessages.Length);
               // Flush internal buffer of string which causes it to be serialized to durable storage...
               writer.Flush();
               }
            }
         finally
            {
            queueMutex.ReleaseMutex();
            }

         if (firstMessage != null)
            {
            // Split on both newline characters with empty entries removed, so "a\r\nb\r\n" gives
            // ["a", "b"] and blank messages are dropped.
            return firstMessage.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }
         else
            {
            return null;
            }
         }


      ~MessageQueue()
         {
         logger.Log("Destructor for " + Name);
         // The flag passed here is the one Dispose() would normally pass as false; the finalizer
         // runs on the finalizer thread, where the static lists are touched without a lock.
         Dispose(true);
         }

      public void Dispose()
         {
         Dispose(false);

         // Already cleaned up, so the finalizer doesn't need to run...
         GC.SuppressFinalize(this);
         }

      private void Dispose(Boolean isFinalizing)
         {
         logger.Log("isFinalizing = " + isFinalizing + ", isDisposed = " + isDisposed);
         if (isFinalizing)
            {
            logger.Log("Exceptions are expected if some items are already disposed...");
            }

         // Checked before any cleanup so a second Dispose or a later finalizer does nothing.
         if (isDisposed)
            {
            logger.Log("Already disposed; returning immediately");
            return;
            }

         isDisposed = true;

         if (queueMutex != null)
            {
            logger.Log("Disposing the mutex");
            queueMutex.Dispose();
            queueMutex = null;
            }

         if (messageStream != null)
            {
            logger.Log("Disposing the message stream");
            messageStream.Dispose();
            messageStream = null;
            }

         if (allQueues.Contains(this))
            {
            logger.Log("Removing from the allQueues list");
            allQueues.Remove(this);
            }
         else
            {
            logger.Log("...never made it onto the allQueues list");
            }

         // The closed list only remembers names; OpenQueue logs a reopen but still builds a fresh
         // queue.
         if (closedQueues.Contains(Name))
            {
            logger.Log("Queue " + Name + " is already on the closed list; not adding again");
            }
         else
            {
            logger.Log("Adding " + Name + " to the closed list");
            closedQueues.Add(Name);
            }
         }

      #region Private members
      private Mutex queueMutex;
      private IsolatedStorageFileStream messageStream;
      private bool isDisposed;

      public bool IsDisposed
         {
         get { return isDisposed; }
         }

      #endregion
      }
   }
