/*
 * Tests the Logger, Scheduler and EmailManager helpers. It also provides TempDir, which every test
 * class uses to get a new directory named with a GUID, so files from other runs never collide.
 * Logger is checked for level filtering, rooted paths and deletion. Scheduler is checked for
 * periodic ticks and for stopping on Dispose. EmailManager is checked against a local SMTP server
 * on port 25 and against a host that cannot resolve.
 */
using System;
using System.IO;
using System.Threading;
using netDumbster.smtp;
using TELDAFEN.Infrastructure;
using Xunit;

namespace FlickrViews.Tests
{
    public class InfrastructureTests
    {
        internal static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "flickrviews-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void LoggerWritesEntriesUpToItsLevelAndDeletes()
        {
            string dir = TempDir();
            // A relative name such as "levels" is placed in LogDirectory with a .log extension. A
            // rooted path, as used below, is taken as given.
            Logger.LogDirectory = dir;
            // Entries at the configured level or more severe are written: ERROR and WARNING pass a
            // WARNING threshold, and INFO does not. Each line ends with the level name and the
            // message.
            var logger = new Logger("levels") { Level = Logger.LogLevel.WARNING };
            logger.Write("kept error", Logger.LogLevel.ERROR);
            logger.Write("kept warning", Logger.LogLevel.WARNING);
            logger.Write("dropped info", Logger.LogLevel.INFO);

            string[] lines = File.ReadAllLines(Path.Combine(dir, "levels.log"));
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(" ERROR kept error", lines[0]);
            Assert.EndsWith(" WARNING kept warning", lines[1]);

            string rooted = Path.Combine(TempDir(), "rooted.txt");
            new Logger(rooted).Write("rooted", Logger.LogLevel.ERROR);
            Assert.True(File.Exists(rooted));

            logger.Delete();
            Assert.False(File.Exists(Path.Combine(dir, "levels.log")));
        }

        [Fact]
        public void SchedulerAwakesEachPeriodUntilDisposed()
        {
            int count = 0;
            var scheduler = new Scheduler(new Logger(Path.Combine(TempDir(), "scheduler")), TimeSpan.FromMilliseconds(100));
            scheduler.AwakeTime += (s, e) => Interlocked.Increment(ref count);
            // Waits up to five seconds for three ticks at 100 ms. The count read right after
            // Dispose must then stay the same for 300 ms, which shows no tick fires after
            // disposal.
            SpinWait.SpinUntil(() => count >= 3, 5000);
            Thread.Sleep(30);
            scheduler.Dispose();
            int atDispose = count;
            Thread.Sleep(300);
            Assert.True(atDispose >= 3);
            Assert.Equal(atDispose, count);

            // Disposed while the handler runs: the callback ends without touching the released timer.
            var entered = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var busy = new Scheduler(new Logger(Path.Combine(TempDir(), "busy")), TimeSpan.FromMilliseconds(50));
            // The handler blocks until it is released, so Dispose runs while a callback is in
            // progress. The test passes if nothing throws after the handler returns.
            busy.AwakeTime += (s, e) => { entered.Set(); release.Wait(); };
            Assert.True(entered.Wait(5000));
            busy.Dispose();
            release.Set();
            Thread.Sleep(300);
        }

        [Fact]
        public void EmailManagerSendsHtmlMailAndLogsFailures()
        {
            string log = Path.Combine(TempDir(), "mail.log");
            var logger = new Logger(log);
            using (var server = SimpleSmtpServer.Start(25))
            {
                new EmailManager("127.0.0.1", null, null, logger).Send("from@example.com", "to@example.com", "Views", "<b>moved</b>");
                Assert.Equal(1, server.ReceivedEmailCount);
                SmtpMessage mail = server.ReceivedEmail[0];
                Assert.Equal("from@example.com", mail.FromAddress.Address);
                Assert.Equal("Views", mail.Headers["Subject"]);
                Assert.Contains("Content-Type: text/html", mail.Data);
                Assert.Contains("<b>moved</b>", mail.MessageParts[0].BodyData);
            }

            // Names under the .invalid top-level domain never resolve, so Send fails here. The
            // failure is written to the log as an ERROR line instead of being thrown.
            new EmailManager("smtp.invalid", "user", "secret", logger).Send("from@example.com", "to@example.com", "Views", "body");
            Assert.Contains(File.ReadAllLines(log), l => l.Contains(" ERROR SendMessage failed"));
        }
    }
}
