/*
 * Checks the static Logger through the files it leaves on disk. Each test calls Init on a fresh
 * temporary folder, logs under its own module names, then calls Flush or Dispose before reading
 * the file named after the module. The tests cover line shape, re-initialisation, concurrent
 * writes, buffered mode, disposal and the default user path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Lib.Log;
using NLog;
using NLog.Config;
using Xunit;

namespace Lib.Log.Tests
{
    // Logger is static and shared by the process: xunit runs the tests of one class one after
    // another, and each test uses its own folder and module names.
    public class LoggerTests
    {
        private static string NewFolder()
        {
            // A random GUID in N format keeps each test's folder apart, so files from other tests
            // or earlier runs cannot skew the line counts.
            return Path.Combine(Path.GetTempPath(), "liblog-" + Guid.NewGuid().ToString("N"));
        }

        private static string[] ReadLines(string folder, string module)
        {
            // Each module writes to a file named exactly after the module, with no extension,
            // directly inside the folder.
            return File.ReadAllLines(Path.Combine(folder, module));
        }

        [Fact]
        public void EachLevelWritesOneShapedLineToTheModuleFile()
        {
            var folder = NewFolder();
            Logger.Init(folder);
            Logger.Fatal("Write", "m1");
            Logger.Error("Write", "m2", new InvalidOperationException("boom"));
            Logger.Warning("Write", "m3");
            Logger.Info("Write", "m4");
            Logger.Debug("Write", "m5");
            // Flush makes every queued line reach the file before it is read.
            Logger.Flush();

            var lines = ReadLines(folder, "Write");
            var levels = new[] { "Fatal", "Error", "Warning", "Info", "Debug" };
            Assert.Equal(5, lines.Length);
            for (var i = 0; i < 5; i++)
            {
                // Only the Error call passes an exception, and its type and message follow the
                // text after a space; every other line ends with a lone space.
                var tail = i == 1 ? " System.InvalidOperationException: boom" : " ";
                // Each line must match these pipe-separated fields: the user domain name, a date
                // and time with a five-digit fraction, a four-digit field, the level name, and the
                // message.
                Assert.Matches("^" + Regex.Escape(Environment.UserDomainName)
                    + @"\|\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \d{5}\|\d{4}\|" + levels[i] + @"\|m" + (i + 1)
                    + Regex.Escape(tail) + "$", lines[i]);
            }
        }

        [Fact]
        public void InitAgainKeepsExistingModulesAndMovesNewOnes()
        {
            var first = NewFolder();
            var second = NewFolder();
            Logger.Init(first);
            Logger.Info("Moved1", "before");
            // Re-initialising redirects only modules first used after this call. Moved1 keeps
            // writing to the first folder, which gives it two lines there and no file in the
            // second folder.
            Logger.Init(second);
            Logger.Info("Moved1", "after");
            Logger.Info("Moved2", "new");
            Logger.Flush();

            Assert.Equal(2, ReadLines(first, "Moved1").Length);
            Assert.False(File.Exists(Path.Combine(second, "Moved1")));
            Assert.Single(ReadLines(second, "Moved2"));
        }

        [Fact]
        public void ManyThreadsOnOneNewModuleLoseNoLine()
        {
            var folder = NewFolder();
            Logger.Init(folder);
            // More lines than the async queue holds (10000), so none may be dropped when it is full.
            Parallel.For(0, 20000, new ParallelOptions { MaxDegreeOfParallelism = 8 },
                i => Logger.Info("Threads", "line " + i));
            Logger.Flush();

            // A single file shows the module's target was created once, even with eight threads
            // racing on first use. Each line carries its index, so 20000 distinct lines means none
            // was lost.
            Assert.Single(Directory.GetFiles(folder));
            Assert.Equal(20000, ReadLines(folder, "Threads").Distinct().Count());
        }

        [Fact]
        public void BufferedModeWritesOnlyOnFlush()
        {
            var folder = NewFolder();
            Logger.Init(folder, false);
            Logger.Info("Buffered", "one");
            Logger.Info("Buffered", "two");

            var path = Path.Combine(folder, "Buffered");
            // In buffered mode the file may be missing or empty until Flush.
            Assert.True(!File.Exists(path) || new FileInfo(path).Length == 0);
            Logger.Flush();
            Assert.Equal(2, ReadLines(folder, "Buffered").Length);
        }

        [Fact]
        public void DisposeWritesPendingLinesAndLaterMessagesGoNowhere()
        {
            var folder = NewFolder();
            try
            {
                Logger.Init(folder, false);
                Logger.Info("Disposed", "pending");
                Logger.Dispose();
                // Dispose writes the pending line before logging stops.
                Assert.Single(ReadLines(folder, "Disposed"));

                Logger.Info("AfterDispose", "lost");
                Assert.False(File.Exists(Path.Combine(folder, "AfterDispose")));
            }
            finally
            {
                // Resets NLog's shared configuration after Dispose, so tests that run later start
                // from an empty configuration.
                LogManager.Configuration = new LoggingConfiguration();
            }
        }

        [Fact]
        public void UserPathIsUnderLocalApplicationData()
        {
            // The default path is a fixed subfolder of the local application data folder.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Simplylive"),
                Logger.GetUserPath());
        }
    }
}
