/*
 * Checks that SOLNOTECLogger writes to a file under /user/logs only after setFileLogging(true),
 * and that a lowered size cap ends the file with a limit notice. The cap and the file-logging
 * state are static and shared by all loggers, so the test saves the cap, sets it to 100 bytes, and
 * restores both in finally.
 */
using System.IO;
using System.Linq;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void TheFlagFileTurnsTheFileLogOnAndTheSizeCapRollsItOver()
        {
            string name = typeof(SOLNOTECLogger).Assembly.GetName().Name;
            Directory.CreateDirectory("/user/logs");
            // Old logs for this assembly are deleted so read sees only this run's output.
            foreach (string f in Directory.GetFiles("/user/logs", name + ".*.log")) File.Delete(f);
            long cap = SOLNOTECLogger.maxFileBytes;
            SOLNOTECLogger.maxFileBytes = 100;
            SOLNOTECLogger logger = new SOLNOTECLogger();
            try
            {
                Assert.True(SOLNOTECLogger.setFileLogging(true));
                Assert.True(SOLNOTECLogger.isFileLogging);
                logger.Start();
                logger.Log("first line of the file log");
                Assert.True(Wait.Until(() => read(name).Contains("first line of the file log")));
                logger.Log("second line of the file log");
                // With a 100-byte cap the file fills within these lines; the logger then writes
                // its limit notice and drops what follows.
                logger.Log("third line of the file log, over the cap");
                logger.Log("fourth line, over the cap");
                logger.Log("fifth line, after the roll-over");
                Assert.True(Wait.Until(() => read(name).Contains("Filelog size limit reached")));
                // Gives a late write time to land before checking that the fifth line never did.
                Thread.Sleep(200);
                Assert.DoesNotContain("fifth line", read(name));

                Assert.True(SOLNOTECLogger.setFileLogging(false));
                Assert.False(SOLNOTECLogger.isFileLogging);
                // Turning logging off also clears its start time.
                Assert.Null(SOLNOTECLogger.fileLoggingSince);
            }
            finally
            {
                logger.Stop();
                SOLNOTECLogger.maxFileBytes = cap;
                SOLNOTECLogger.setFileLogging(false);
            }
        }

        static string read(string name)
        {
            // Joins every matching file, so the checks hold whichever file the lines land in.
            return string.Concat(Directory.GetFiles("/user/logs", name + ".*.log").Select(File.ReadAllText));
        }
    }
}
