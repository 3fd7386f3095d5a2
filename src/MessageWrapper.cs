namespace Agent.Messaging
   {
   /// <summary>
   /// The kinds of messages passed through the queue.
   /// </summary>
   internal enum MessageType
      {
      /// <summary>
      /// The numeric values are explicit; keep them stable if message types are ever stored or
      /// compared as numbers.
      /// </summary>
      UserMessage = 0,
      StopMessage = 1
      }


   /// <summary>
   /// Encapsulates a message (which could be any arbitrarily serialized data, but we include a 
   /// few methods to make string-based messages easier and more expressive).
   /// </summary>
   internal class MessageWrapper
      {
      internal MessageWrapper(MessageType type, string message)
         {
         this.MessageType = type;
         this.UserMessage = message;
         }

      /// <summary>
      /// Simple message constructors for framework-internal messages...
      /// </summary>
      /// <param name="type">The message type (must not be UserMessage).</param>
      internal MessageWrapper(MessageType type)
         : this(type, null)
         {
         // The single-argument form is for framework messages only, which carry no text;
         // UserMessage stays null.
         System.Diagnostics.Debug.Assert(type != MessageType.UserMessage);
         }


      private MessageType messageType;
      /// <summary>
      /// The type of message - UserMessage or StopMessage.
      /// </summary>
      internal MessageType MessageType
         {
         get
            {
            return this.messageType;
            }
         set
            {
            this.messageType = value;
            }
         }

      private string userMessage;
      /// <summary>
      /// The actual string that was sent in the message.  Set this to anything you want to put in
      /// a particular message.
      /// </summary>
      internal string UserMessage
         {
         get
            {
            return this.userMessage;
            }
         set
            {
            this.userMessage = value;
            }
         }
      }
   }
