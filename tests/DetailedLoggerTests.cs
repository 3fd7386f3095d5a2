/*
 * Tests DetailedLogger's log file, crash marker and behaviour under concurrent closing, using the
 * isolated storage folder on disk. The constructor gives each test a Guid-named LogFileName.
 * Dispose closes the log and restores LogFileName and AppendToExistingLog, because these static
 * settings would otherwise carry over. Tests read the file from disk only after
 * DetailedLogger.Close.
 */
namespace Agent.Messaging.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// DetailedLogger's settings are static, so its tests run alone, after the others.
    /// </summary>
    [CollectionDefinition("DetailedLogger settings", DisableParallelization = true)]
    public class DetailedLoggerSettings
    {
    }

    [Collection("DetailedLogger settings")]
    public class DetailedLoggerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes its own file.
        /// </summary>
        private readonly string logFileName = Guid.NewGuid() + ".log";

        public DetailedLoggerTests()
        {
            DetailedLogger.LogFileName = logFileName;
        }

        public void Dispose()
        {
            DetailedLogger.Close();
            // Undoes the static settings this class changes: no file name, and appending again.
            DetailedLogger.LogFileName = null;
            DetailedLogger.AppendToExistingLog = true;
        }

        /// <summary>
        /// Where the application's isolated storage keeps a file.
        /// </summary>
        private static string StoragePath(string fileName)
        {
            // The same folder that GetUserStoreForApplication creates beside the program.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IsolatedStorage", fileName);
        }

        private string[] LogLines()
        {
            return File.ReadAllLines(StoragePath(logFileName));
        }

        /// <summary>
        /// The first line is the 16-column header. Skip(7).Take(6) picks the file name, the logger
        /// name with its UniqueId in brackets, the calling class and method, the severity and the
        /// message.
        /// </summary>
        [Fact]
        public void LogFileHoldsHeadersAndTabSeparatedLines()
        {
            var logger = new DetailedLogger("Tested");
            logger.Log("hello", LoggerSeverity.Warning);
            DetailedLogger.Close();

            string[] lines = LogLines();
            Assert.Equal("Date\tTime\tMS\tTicks\tDelta\tThreadId\tThreadName\tFilename\tName\tObject\tMember\tSeverity\tMessage\tCurrent Mem\tDelta Mem\tPeak Mem", lines[0]);
            // Opening a session writes a Trace line reading "New Log Session".
            Assert.Contains(lines, line => line.Contains("\tTrace\tNew Log Session\t"));
            string[] fields = lines.Single(line => line.Contains("\thello\t")).Split('\t');
            Assert.Equal(16, fields.Length);
            Assert.Equal(new[] { logFileName, "Tested [" + logger.UniqueId + "]", "DetailedLoggerTests", "LogFileHoldsHeadersAndTabSeparatedLines", "Warning", "hello" }, fields.Skip(7).Take(6));
        }

        /// <summary>
        /// The marker is the log name plus ".crash_marker": it exists while a logger is open, and
        /// Close deletes it.
        /// </summary>
        [Fact]
        public void CloseRemovesTheCrashMarkerAndALaterSessionReportsOneLeft()
        {
            string marker = StoragePath(logFileName + ".crash_marker");
            new DetailedLogger("First");
            Assert.True(File.Exists(marker));
            DetailedLogger.Close();
            Assert.False(File.Exists(marker));
            Assert.DoesNotContain(LogLines(), line => line.Contains("Crash sentinel exists"));

            // A session that dies leaves its marker behind.
            File.Create(marker).Dispose();
            // This session finds the marker made by File.Create and writes a Warning about it.
            new DetailedLogger("Second");
            DetailedLogger.Close();
            Assert.Contains(LogLines(), line => line.Contains("\tWarning\tCrash sentinel exists; last session may have crashed\t"));
        }

        /// <summary>
        /// A writer thread logs without pause while the test thread closes and reopens the log up
        /// to 200 times; any exception the writer meets fails the test after Join.
        /// </summary>
        [Fact]
        public void LoggingGoesOnWhileAnotherThreadClosesTheLog()
        {
            var logger = new DetailedLogger("Writer");
            Exception failure = null;
            bool done = false;
            var writer = new Thread(() =>
            {
                try
                {
                    // A volatile read, so the loop sees the flag set on the test thread.
                    while (!Volatile.Read(ref done))
                        logger.Log("line");
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            writer.Start();
            // The loop ends early once the writer has failed.
            for (int i = 0; i < 200 && failure == null; i++)
            {
                DetailedLogger.Close();
                new DetailedLogger("Reopener");
            }
            Volatile.Write(ref done, true);
            writer.Join();
            Assert.Null(failure);
        }

        /// <summary>
        /// Appending keeps earlier sessions' lines, DeleteLogFile clears them, and
        /// AppendToExistingLog set to false makes a new session start an empty file.
        /// </summary>
        [Fact]
        public void AppendKeepsEarlierLinesAndDeleteStartsAfresh()
        {
            new DetailedLogger("Logger").Log("earlier");
            DetailedLogger.Close();
            var logger = new DetailedLogger("Logger");
            logger.Log("later");
            DetailedLogger.Close();
            Assert.Contains(LogLines(), line => line.Contains("\tearlier\t"));

            DetailedLogger.DeleteLogFile();
            // A logger made before the delete still writes into the new file.
            logger.Log("fresh");
            DetailedLogger.Close();
            string[] lines = LogLines();
            Assert.DoesNotContain(lines, line => line.Contains("\tearlier\t") || line.Contains("\tlater\t"));
            Assert.Contains(lines, line => line.Contains("\tfresh\t"));

            DetailedLogger.AppendToExistingLog = false;
            new DetailedLogger("Logger");
            DetailedLogger.Close();
            Assert.DoesNotContain(LogLines(), line => line.Contains("\tfresh\t"));
        }
    }
}
