using System;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.IO.IsolatedStorage;
using System.IO;
using System.Threading;
using System.Windows;
using Microsoft.Phone.Info;                     // for the memory calculations

namespace Agent.Messaging
   {
   /// <summary>
   /// Severity of a log message.
   /// </summary>
   public enum LoggerSeverity
      {
      Trace = 0,
      Information = 1,
      Warning = 2,
      Error = 3
      }


   /// <summary>
   /// This class logs details about other objects - where, when and what could be written to a log.
   /// </summary>
   /// <remarks>
   /// NOTE ABOUT EXCEPTIONS:
   /// ======================
   /// The logger object automatically adds an exception handler that automatically adds information to the log
   /// if an unhandled exception occurs.  This means that some exceptions that would otherwise be logged
   /// as "app has closed" errors might also be logged with this logging object.
   ///  </remarks>
   public class DetailedLogger
      {
      #region Constants

      // Some file names
      private const string CRASH_SENTINEL_SUFFIX = ".crash_marker";
      // We treat -1 as "the log object is NOT available so ignore parameters"
      private const int LOGGER_INTERNAL_ID = -1;
      private const string LOGGER_INTERNAL_NAME = "$Log";           // a non-stupid name to identify ourself
      // Some useful dimensioning constants
      private const int    INITIAL_LIST_SIZE      =  25;       // enough for all of the fields to line up nicely
      private const int    INITIAL_FULLNAME_LENGTH = 20;       // guess
      private const int    INITIAL_LOG_LINE_LENGTH = 250;      // enough room for a reasonable log line
      // Save time in the buffer-appending code
      private static readonly byte[] NEWLINE_BYTES = System.Text.Encoding.UTF8.GetBytes(Environment.NewLine);

      // Exceptions (note that the log system automatically logs unhandled exceptions)
      private static bool isExceptionHandlerAdded = false;

      /// <summary>
      /// Returns true iff the log has been closed with a call to the static version of Close().
      /// </summary>
      private static bool isClosed = false;

      /// <summary>
      /// This counter turns into the next unique log object identifier.
      /// </summary>
      private static int nextId = 0;

      /// <summary>
      /// The place we log data now.
      /// </summary>
      private static IsolatedStorageFileStream fileStream;

      /// <summary>
      /// This is the starting point for the last time tick... Deltas will not be easy (1) because we'll have multiple writer threads
      /// and (2) because we'll get even more run-around if we try to keep track of the writes for each individual logger.
      /// </summary>
      private static long lastTickValue = 0L;

      /// <summary>
      /// This is the starting point for the last mem used... Deltas will not be easy (1) because we'll have multiple writer threads
      /// and (2) because we'll get even more run-around if we try to keep track of the writes for each individual logger.
      /// </summary>
      private static long lastMemoryValue = 0L;
      #endregion

      #region Instance constructor and identification
      /// <summary>
      /// Creates a named log object and opens the log file if needed.
      /// </summary>
      /// <param name="name">The name identifying this log object in the log.</param>
      public DetailedLogger( string name )
         {
         Name = name;
         // The type object is the one lock for the id counter, the shared file stream, the handler
         // flag and the delta trackers, so every constructor sees a consistent open state.
         lock (typeof(DetailedLogger))
            {
            UniqueId = nextId++;
            // A new logger reopens logging after a static Close(); without this reset every write
            // would throw because isClosed stays true.
            isClosed = false;
            OpenLogFile( this );
            if (!isExceptionHandlerAdded)
               {
               // Subscribing goes through the dispatcher because Application.Current is touched on
               // the UI thread; the flag is set at once, outside the callback, so a second logger
               // created before the callback runs does not queue a second subscription.
               Deployment.Current.Dispatcher.BeginInvoke(() =>
                  {
                  Application.Current.UnhandledException += App_UnhandledException;
                  });
               isExceptionHandlerAdded = true;
               }
            }
         // Written after the lock is released; Log takes the same type lock again inside
         // TrackTimeDelta and TrackMemoryDelta.
         Log("Startup");
         }

      /// <summary>
      /// The name of this log object.
      /// </summary>
      public string Name { get; private set; }

      /// <summary>
      /// The unique identifier of this log object.
      /// </summary>
      public int UniqueId { get; private set; }

      /// <summary>
      /// Set to "true" to also write this object's log messages to the debug window.
      /// </summary>
      public bool AlwaysLogToDebugWindow { get; set; }
      #endregion

      #region Misc private helper methods

      /// <summary>
      /// Opens a log file (or sets the log file to null).
      /// </summary>
      /// <param name="instance">The new log object (so if there's anything unusual in the log, we can tell who caused it).</param>
      private static void OpenLogFile( DetailedLogger instance )
         {
         // Note that we only open the log file if it's not already open.
         if (LogFileName != null && fileStream == null)
            {
            IsolatedStorageFile isoStorageRoot = IsolatedStorageFile.GetUserStoreForApplication();

            // Create truncates any earlier log; Append is chosen only when appending is enabled
            // and the file already exists, so a missing file is still created.
            FileMode mode = FileMode.Create;
            if (AppendToExistingLog && isoStorageRoot.FileExists( LogFileName ))
               {
               mode = FileMode.Append;
               }
            
            // FileShare.Read lets other readers look at the log while this stream holds it open
            // for writing.
            fileStream = isoStorageRoot.OpenFile(LogFileName, mode, FileAccess.Write, FileShare.Read);

            // If a caller is open, note the file situation...
            if (instance != null)
               instance.WriteHeader( mode );

            // Support crash detection...
            if (isoStorageRoot.FileExists( LogFileName + CRASH_SENTINEL_SUFFIX ))
               LogInternal("Crash sentinel exists; last session may have crashed", LoggerSeverity.Warning, true);
            else
               isoStorageRoot.CreateFile(LogFileName + CRASH_SENTINEL_SUFFIX).Close();
            }
         }


      /// <summary>
      /// Callback for when an unhandled application exception occurs somewhere in the app.  Typically, you never have an exception
      /// so this event handler is never called.
      /// </summary>
      /// <param name="sender">Originating event.</param>
      /// <param name="e">Parameterized exception object.</param>
      private static void App_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
         {
         // Any failure while logging the crash is swallowed so the logger never throws from inside
         // the unhandled-exception path.
         try
            {
            LogInternal(e.ExceptionObject.Message, LoggerSeverity.Error, true);
            }
         catch
            {
            }
         }

      /// <summary>
      /// Writes the header for the log file assuming whatever file is open is valid to write header info to.
      /// </summary>
      /// <remarks>The column header is only written when a new file is created; every session gets a session header.</remarks>
      private void WriteHeader( FileMode mode )
         {
         // Column names go only at the top of a newly created file; an appended file already has
         // them, so only a session header is added.
         if (mode == FileMode.Create)
            WriteNewHeader();
         WriteNewSessionHeader();
         }

      /// <summary>
      /// Writes the session header for the log file assuming whatever file is open is valid to write header info to.
      /// </summary>
      private void WriteNewSessionHeader()
         {
         LogInternal("New Log Session", LoggerSeverity.Trace, AlwaysLogToDebugWindow);
         LogInternal("OS version: " + Environment.OSVersion.ToString() + ", Total memory: " + DeviceStatus.DeviceTotalMemory.ToString("N0"), LoggerSeverity.Information, AlwaysLogToDebugWindow);
         if (Debugger.IsAttached)
            LogInternal("Debugger is attached", LoggerSeverity.Information, AlwaysLogToDebugWindow);
         else
            LogInternal("Debugger is not attached", LoggerSeverity.Information, AlwaysLogToDebugWindow);
         }

      /// <summary>
      /// Writes a new log file's header assuming whatever file is open is valid to write header info to.
      /// </summary>
      /// <remarks>This is for the first instance of an app run that will override the file contents.</remarks>
      private void WriteNewHeader()
         {
         // Note that we don't want to actually add any empty header... so this holds a list of "smart"
         // header fields to include or exclude as needed.
         List<string> header = new List<string>(INITIAL_LIST_SIZE);

         // The header fields must be added in exactly the order and under exactly the flags that
         // Log() uses to build each entry, or columns will not line up; for example
         // IncludeTimeStamp adds three columns in both places.
         if (IncludeDateStamp)
            header.Add("Date");
         if (IncludeTimeStamp)
            {
            header.Add("Time");
            header.Add("MS");
            header.Add("Ticks");
            }
         if (IncludeTimeDelta)
            header.Add("Delta");
         if (IncludeThreadId)
            {
            header.Add("ThreadId");
            header.Add("ThreadName");
            }
         if (IncludeFileName)
            header.Add("Filename");
         if (IncludeName)
            header.Add("Name");
         if (IncludeCaller)
            {
            header.Add("Object");             // note this is going to be a real class name...
            header.Add("Member");             // and a real method or property name...
            }
         header.Add("Severity");
         header.Add("Message");
         if (IncludeCurrentMemory)
            {
            header.Add("Current Mem");
            header.Add("Delta Mem");
            }
         if (IncludePeakMemory)
            header.Add("Peak Mem");

         // This adds the header to the data file...
         LogWriter(AlwaysLogToDebugWindow, header.ToArray());
         }
      #endregion


      #region Static constructor (default configuration) and configuration setters
      /// <summary>
      /// Sets sensible defaults for the static configuration.
      /// </summary>
      static DetailedLogger()
         {
         // Some sensible defaults...
         LogFileName              = null;
         // Tab separation lets the log be pasted straight into a spreadsheet with one field per
         // column.
         Separator                = "\t";
         DefaultSeverity          = LoggerSeverity.Trace;
         NamePrefix               = null;
         IncludeCaller            = true;
         IncludeName              = true;
         IncludeThreadId          = true;
         IncludeDateStamp         = true;
         IncludeTimeStamp         = true;
         IncludeCurrentMemory     = true;
         IncludePeakMemory        = true;
         AppendToExistingLog      = true;
         IncludeTimeDelta         = true;
         IncludeFileName          = true;
         }

      /// <summary>
      /// The name of the log file in isolated storage (null for no log file).
      /// </summary>
      public static string LogFileName { get; set; }

      /// <summary>
      /// Whether an existing log file is appended to instead of being overwritten.
      /// </summary>
      public static bool AppendToExistingLog { get; set; }

      /// <summary>
      /// Optional prefix placed before each log object's name.
      /// </summary>
      public static string NamePrefix { get; set; }

      /// <summary>
      /// Gets or sets the default severity for log messages.
      /// </summary>
      public static LoggerSeverity DefaultSeverity { get; set; }


      public static bool IncludeTimeStamp { get; set; }

      public static bool IncludeDateStamp { get; set; }

      public static bool IncludeThreadId { get; set; }

      public static bool IncludeCaller { get; set; }

      public static bool IncludeName { get; set; }

      public static string Separator { get; set; }

      public static bool IncludeCurrentMemory { get; set; }

      public static bool IncludePeakMemory { get; set; }

      public static bool IncludeTimeDelta { get; set; }

      public static bool IncludeFileName { get; set; }
      #endregion


      #region Static private actual logging method
      /// <summary>
      /// Logs a bunch of uninterpreted positional strings to the log file on disk.
      /// </summary>
      /// <param name="alwaysLogToDebugWindow">Controls debug window output.</param>
      /// <param name="args">0 or more strings (typically parameters from Log methods).</param>
      private static void LogWriter(bool alwaysLogToDebugWindow, params string[] args)
         {
         // An empty call writes nothing, not even a blank line.
         if (args.Length == 0)
             return;

         StringBuilder writer = new StringBuilder(INITIAL_LOG_LINE_LENGTH);
         int limit = args.Length;
         for (int i = 0; i < limit; i++)
            {
            if (i != 0)
               writer.Append( Separator );
            writer.Append( args[i] );
            }

         // Once the log string is built, we write it to the log file...
         bool useDebugWindow = true;
         // The stream is read once, so a Close() on another thread that nulls the field cannot
         // leave this method locking or writing through a null reference.
         IsolatedStorageFileStream stream = fileStream;
         // In the event there's no log file we just skip the I/O and only write to the debugger window...
         if (stream != null)
            {
            // Encoding happens before taking the stream lock so the lock is held only for the
            // write itself.
            byte[] buffer = Encoding.UTF8.GetBytes(writer.ToString());
            
            // Locking the stream object serializes writers so lines from different threads never
            // interleave; Close() takes the same lock before closing the stream.
            lock (stream)
               {
               // Throws only when a stream is still present but the log was marked closed; with no
               // stream the line falls through to the debug window instead.
               if (isClosed)
                  throw new InvalidOperationException("Logger has been closed");

               // Actually write the log data to the log file...
               try
                  {
                  stream.Write( buffer, 0, buffer.Length );
                  // Now write a newline...
                  stream.Write( NEWLINE_BYTES, 0, NEWLINE_BYTES.Length );
                  stream.Flush();

                  // The debug window is skipped only after a successful write (unless always
                  // requested), so a failed write still shows the line in the debugger.
                  useDebugWindow = alwaysLogToDebugWindow;
                  }
               catch
                  {
                  }
               }
            }

         // If there's been some kind of issue, note that issue in the debugger window
         // so we can see that kind of information in VS when we don't need it all the time...
         // Or if it's a user request that's outside of the overall log, note that too...
         if (useDebugWindow)
            Debug.WriteLine( writer.ToString() );
         }
      #endregion


      #region Static logging
      /// <summary>
      /// Logs an entry with the indicated log level.
      /// </summary>
      /// <param name="message">The log message.</param>
      /// <param name="severity">The severity of the log message.</param>
      /// <param name="name">The name of the instance object to log against.</param>
      /// <param name="uniqueId">The unique identifier of the instance object (LOGGER_INTERNAL_ID for internal messages).</param>
      /// <param name="stackDepth">The stack depth (1 is for self, 2 for "caller", etc.).</param>
      /// <param name="alwaysLogToDebugWindow">Set to "true" if we always want to also write messages to the Visual Studio debug window.</param>
      private static void Log( string message, LoggerSeverity severity, string name, int uniqueId, int stackDepth, bool alwaysLogToDebugWindow )
         {
         // Step 1:  Create our log entry (but we don't write that file out quite yet)...
         List<string> logEntry = new List<string>( INITIAL_LIST_SIZE );
         DateTime now = DateTime.Now;
         if (IncludeDateStamp)
            {
            logEntry.Add(now.ToShortDateString());
            }
         if (IncludeTimeStamp)
            {
            logEntry.Add(now.ToLongTimeString());
            logEntry.Add(now.Millisecond.ToString());
            logEntry.Add(now.Ticks.ToString());
            }

         // If we're doing time deltas, we get something not perfect here but *good enough*
         // to help sniff out the troublemakers...
         if (IncludeTimeDelta)
            {
                // Reads the clock a second time rather than using now, and the delta is shared
                // across all threads and loggers, so it is only an approximation; 25,000 ticks
                // gives "2" ms after integer division by 10,000.
                logEntry.Add((TrackTimeDelta(DateTime.Now.Ticks) / TimeSpan.TicksPerMillisecond).ToString("N0"));
            }

         if (IncludeThreadId)
            {
            logEntry.Add(Thread.CurrentThread.ManagedThreadId.ToString());
            logEntry.Add(Thread.CurrentThread.Name ?? "<no name>");
            }
         if (IncludeFileName)
            {
            if (string.IsNullOrEmpty(LogFileName))
               logEntry.Add("<None>");
            else
               logEntry.Add(LogFileName);
            }
         if (IncludeName)
            {
            // If we added a "name prefix" for this log object (say to identify log messages from
            // a particular service module, we honor that here...
            StringBuilder builder = new StringBuilder(INITIAL_FULLNAME_LENGTH);
            if (!string.IsNullOrWhiteSpace(NamePrefix))
               builder.Append(string.Format("{0}_", NamePrefix));
            builder.Append(name);

            // Internal messages carry the -1 id, which is left out of the name; others appear as,
            // for example, "Svc_Queue [4]" when NamePrefix is "Svc".
            if (uniqueId != LOGGER_INTERNAL_ID)
               builder.Append(string.Format(" [{0}]", uniqueId));

            logEntry.Add(builder.ToString());
            }
         if (IncludeCaller)
            {
            // Internal entries leave caller and memory fields blank but still add them, so the
            // column count matches the header.
            if (uniqueId == LOGGER_INTERNAL_ID)
               {   // if this is an internal log call, blank out the remaining fields

               logEntry.Add(string.Empty);
               logEntry.Add(string.Empty);
               }
            else
               {
               // stackDepth counts frames from this method: with 2, frame 0 is this Log, frame 1
               // is the public Log overload, and frame 2 is the code that called it.
               StackFrame stackFrame = new StackFrame(stackDepth);
               var method = stackFrame.GetMethod();
               logEntry.Add(method.DeclaringType.Name);
               logEntry.Add(method.Name);
               }
            }

         logEntry.Add(severity.ToString());
         logEntry.Add(message);

         if (IncludeCurrentMemory)
            {
            if (uniqueId == LOGGER_INTERNAL_ID)
               {
               logEntry.Add(string.Empty);
               logEntry.Add(string.Empty);
               }
            else
               {
               long newMem = DeviceStatus.ApplicationCurrentMemoryUsage;
               // Only non-internal entries update the memory baseline, so internal lines do not
               // reset the delta.
               long deltaMem = TrackMemoryDelta(newMem);

               logEntry.Add(newMem.ToString("N0"));
               logEntry.Add(deltaMem.ToString("N0"));
               }
            }
         if (IncludePeakMemory)
            {
            if (uniqueId == LOGGER_INTERNAL_ID)
               logEntry.Add(string.Empty);
            else
               logEntry.Add(DeviceStatus.ApplicationPeakMemoryUsage.ToString("N0"));
            }

         LogWriter(alwaysLogToDebugWindow, logEntry.ToArray());
         }

      /// <summary>
      /// Tracks the delta between logging operations (since two sequential operations should
      /// have no other expensive activity included in the time between them).
      /// </summary>
      /// <param name="newTicks">The new DateTime ticks.</param>
      /// <returns>The ticks elapsed since the previous call (0 on the first call).</returns>
      private static long TrackTimeDelta( long newTicks )
         {
         long retValue;
         lock (typeof(DetailedLogger))
            {
            // A stored value of zero or less means no previous call, so the first call returns 0
            // instead of a delta against zero.
            if (lastTickValue <= 0L)
               retValue = 0;
            else
               retValue = newTicks - lastTickValue;

            lastTickValue = newTicks;
            }

         return retValue;
         }

      /// <summary>
      /// Tracks the delta between memory operations (since two sequential operations should
      /// have no other expensive activity included in the memory usage between them).
      /// </summary>
      /// <param name="newMemory">The new memory usage.</param>
      /// <returns>The memory change since the previous call (0 on the first call).</returns>
      private static long TrackMemoryDelta( long newMemory )
         {
         long retValue;

         lock (typeof(DetailedLogger))
            {
            // Same first-call rule as the time delta: a baseline of 0 yields a delta of 0, so the
            // first logged line never shows the whole memory usage as growth.
            if (lastMemoryValue <= 0L)
               retValue = 0L;
            else
               retValue = newMemory - lastMemoryValue;

            lastMemoryValue = newMemory;
            }

         return retValue;
         }
      #endregion


      #region (Instance) Log methods
      /// <summary>
      /// Logs an entry with default log severity (the level we want to trace).
      /// </summary>
      /// <param name="message">The log line.</param>
      public void Log( string message )
         {
         // Depth 2 points at the caller of this public method, which is what the Object and Member
         // columns show.
         Log( message, DefaultSeverity, Name, UniqueId, 2, AlwaysLogToDebugWindow );
         }


      public void Log( string message, LoggerSeverity severity )
         {
         Log( message, severity, Name, UniqueId, 2, AlwaysLogToDebugWindow );
         }


      private static void LogInternal( string message, LoggerSeverity severity, bool alwaysLogDebug )
         {
         Log( message, severity, LOGGER_INTERNAL_NAME, LOGGER_INTERNAL_ID, 2, alwaysLogDebug );
         }
      #endregion


      #region Static methods to close and delete the log
      /// <summary>
      /// Closes the log session.
      /// </summary>
      public static void Close()
         {
         // A second Close() returns here before logging, so "Log closing" is not written twice.
         if (isClosed)
            {
            return;
            }

         // Logged while the stream is still open so the closing line reaches the file.
         LogInternal("Log closing", LoggerSeverity.Trace, false);
         lock(typeof(DetailedLogger))
            {
            if (fileStream != null)
               {
               lock (fileStream)
                  {
                  fileStream.Close();
                  fileStream = null;
                  }
               }

            // We remove the log "in progress marker" if the log has been closed...
            try
               {
               // The stream is already null here, so this line goes only to the debug window.
               LogInternal("Removing crash sentinel", LoggerSeverity.Trace, false);
               IsolatedStorageFile isoStorageRoot = IsolatedStorageFile.GetUserStoreForApplication();
               if (isoStorageRoot.FileExists( LogFileName + CRASH_SENTINEL_SUFFIX ))
                  isoStorageRoot.DeleteFile( LogFileName + CRASH_SENTINEL_SUFFIX );
               }
            catch
               {
               }
            // Set last, after the stream is gone, so a concurrent writer that got the stream first
            // can still finish its write.
            isClosed = true;
            }
         }

      /// <summary>
      /// Closes and deletes the current log file, then opens a fresh one.
      /// </summary>
      public static void DeleteLogFile()
         {
         if (String.IsNullOrEmpty(LogFileName))
            {
            return;
            }
         
         // Holding the type lock while closing, deleting and reopening stops any new logger from
         // opening the file in the middle; Close() takes the same lock again, which the monitor
         // allows on one thread.
         lock (typeof(DetailedLogger))     // lock to avoid the app logging this delete...
            {
            Close();
            IsolatedStorageFile isoStorageRoot = IsolatedStorageFile.GetUserStoreForApplication();
            if (isoStorageRoot.FileExists( LogFileName ))
               isoStorageRoot.DeleteFile( LogFileName );

            // Cleared before reopening because Close() just set it, and OpenLogFile does not reset
            // it; passing null skips the header.
            isClosed = false;
            OpenLogFile( null );
            }
         }
      #endregion
      }
   }
