/*
 * Exercises the logging stack through a logger.config that each test writes into AppConfig.BaseDir
 * with a unique temporary directory. The tests cover routing to console, file and custom typed
 * loggers, level ranges and the global filter, reload when the config changes, rolling by size and
 * by date, and AppConfig's Trace and Log. They also cover a failing HTTP handler logged with
 * credentials masked, throttled connect-failure logging, and the log4net factory. All the tests
 * share LogManager statics and one config path, so they run in a collection with parallel
 * execution disabled, and the constructor resets the shared state before each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ValdaZa.Core.Framework;
using ValdaZa.Core.Framework.Logging;
using Xunit;

namespace ValdaZa.Core.Tests
{
    /// <summary>A logger of the test's own, declared with type= in logger.config.</summary>
    public class ListLogger : BaseLogger
    {
        /// <summary>
        /// The list is static, so every ListLogger instance, including ones created by config or a
        /// fallback factory, appends here. Writes lock it because server threads may log too. An
        /// entry reads "Trace audit trace".
        /// </summary>
        public static readonly System.Collections.Generic.List<string> Entries = new System.Collections.Generic.List<string>();

        protected override void ProcessLog(ILogEntry logEntry)
        {
            lock (Entries)
                Entries.Add(logEntry.LogType + " " + logEntry);
        }
    }

    /// <summary>
    /// Tests in this collection never run alongside other tests, because they rewrite the same
    /// logger.config and LogManager statics.
    /// </summary>
    [CollectionDefinition("logging", DisableParallelization = true)]
    public class LoggingCollection { }

    [Collection("logging")]
    public class LoggingTests : IDisposable
    {
        private static readonly string ConfigPath = Path.Combine(AppConfig.BaseDir, "logger.config");
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"));

        public LoggingTests()
        {
            // Clearing the factory, the current logger and the filter makes the next log call pick
            // up the config this test writes.
            DependencyManager.Register<ILogFactory>(new DefaultLogFactory());
            LogManager.LogFactory = null;
            LogManager.CurrentLogger = null;
            LogManager.LogFilter = null;
            lock (ListLogger.Entries)
                ListLogger.Entries.Clear();
        }

        public void Dispose()
        {
            // Deleting the file and then writing once lets the change take effect at that write,
            // as the reload test shows changes do, so this test's log files are released.
            File.Delete(ConfigPath);
            LogManager.CurrentLogger.Write("drop the last config");
            LogManager.LogFactory = null;
            LogManager.CurrentLogger = null;
        }

        private void Config(string body)
        {
            // Each DIR in the config becomes this test's temporary directory, so no two tests
            // share log files.
            File.WriteAllText(ConfigPath, "<configuration>" + body.Replace("DIR", _dir) + "</configuration>");
        }

        private string Read(string name)
        {
            // FileShare.ReadWrite is needed because the logger may still hold the file open for
            // writing.
            using (var file = new FileStream(Path.Combine(_dir, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(file).ReadToEnd();
        }

        [Fact]
        public void LoggerConfigRoutesEntriesToConsoleFileAndTypedLoggers()
        {
            // App=demo fills the {App} placeholder in the file path, so the file logger writes
            // DIR/demo/app.log; the assertion before the read checks that no literal {App} folder
            // was created.
            LogManager.ExtendedProperties["App"] = "demo";
            // The console logs INFO and above. The second console, referenced as stderr, writes to
            // Console.Error from ERROR up. The file logger has no level and so also takes DEBUG.
            // The typed list logger under root Audit stops at maxLogLevel DEBUG, so the Audit
            // trace passes and the plain Write is dropped.
            Config(@"
  <logger name='console'><param name='logLevel' value='INFO' /></logger>
  <logger name='console' ref-name='stderr'><param name='target' value='Console.Error' /><param name='logLevel' value='ERROR' /></logger>
  <logger name='file'><param name='file' value='DIR/{App}/app.log' /></logger>
  <logger name='list' type='ValdaZa.Core.Tests.ListLogger, ValdaZa.Core.Tests'><param name='maxLogLevel' value='DEBUG' /></logger>
  <root><logger-ref name='console' /><logger-ref name='stderr' /><logger-ref name='file' /></root>
  <root name='Audit'><logger-ref name='list' /></root>");

            var stdout = new StringWriter();
            var stderr = new StringWriter();
            var oldOut = Console.Out;
            var oldErr = Console.Error;
            // Console output is captured for the assertions, and the finally block restores it
            // even if logging throws.
            Console.SetOut(stdout);
            Console.SetError(stderr);
            try
            {
                LogManager.Debug("debug {0}", 1);
                LogManager.Info("info {0}", 2);
                LogManager.Write(new InvalidOperationException("boom"), "failed {0}", 3);
                LogManager.GetLogger("Audit").Trace("audit trace");
                LogManager.GetLogger("Audit").Write("audit error");
                // No root is named Missing, so the given factory's ListLogger receives the Warning
                // entry.
                LogManager.GetLogger("Missing", () => new ListLogger()).Write("fallback", LogType.Warning);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldErr);
            }

            Assert.DoesNotContain("debug 1", stdout.ToString());
            Assert.Contains("info 2", stdout.ToString());
            Assert.Contains("failed 3", stderr.ToString());
            Assert.DoesNotContain("info 2", stderr.ToString());

            Assert.False(Directory.Exists(Path.Combine(_dir, "{App}")));
            var file = Read(Path.Combine("demo", "app.log"));
            // A file line is an ISO-style timestamp to the second, then the level, then the
            // message, each followed by ": ".
            Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d: DEBUG: debug 1", RegexOptions.Multiline), file);
            Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d: INFO: info 2", RegexOptions.Multiline), file);
            Assert.Contains("ERROR: failed 3: System.InvalidOperationException: boom", file);
            // The exception's detail block must appear exactly once in the file.
            Assert.Single(Regex.Matches(file, "ThrowException Information").Cast<Match>());

            Assert.Equal(new[] { "Trace audit trace", "Warning fallback" }, ListLogger.Entries);
        }

        [Fact]
        public void LevelRangesAndTheGlobalFilterDropEntries()
        {
            // The list logger keeps WARN through ERROR. Of the first four writes, info and fatal
            // are dropped.
            Config(@"
  <logger name='list' type='ValdaZa.Core.Tests.ListLogger, ValdaZa.Core.Tests'><param name='logLevel' value='WARN' /><param name='maxLogLevel' value='ERROR' /></logger>
  <root><logger-ref name='list' /></root>");

            LogManager.Info("info");
            LogManager.Write("warn", LogType.Warning);
            LogManager.Write("error", LogType.Error);
            LogManager.Write("fatal", LogType.Fatal);
            // Once the filter is set, an entry must be Error or above and must not contain
            // "secret": the filtered warn and the secret error are dropped, and only the kept
            // error is added.
            LogManager.LogFilter = entry => entry.LogType >= LogType.Error && !entry.ToString().Contains("secret");
            LogManager.Write("filtered warn", LogType.Warning);
            LogManager.Write("secret error", LogType.Error);
            LogManager.Write("kept error", LogType.Error);

            Assert.Equal(new[] { "Warning warn", "Error error", "Error kept error" }, ListLogger.Entries);
        }

        [Fact]
        public void AChangedConfigTakesEffectAtTheNextWriteAndClosesTheOldFiles()
        {
            Config("<logger name='file'><param name='file' value='DIR/first.log' /></logger><root><logger-ref name='file' /></root>");
            LogManager.Write("one");
            var first = LoggerConfig.Current.LoggerMap["file"];
            // Ui.Field reads the private _fileWriter by name, showing the file logger holds its
            // file open after the first write.
            Assert.NotNull(Ui.Field<StreamWriter>(first, "_fileWriter"));
            // The second config differs in path and spacing; the next write loads it, and the old
            // logger's writer becomes null.
            Config("<logger name='file'><param name='file' value='DIR/second.log' /></logger><root><logger-ref name='file' />  </root>");
            LogManager.Write("two");

            Assert.Contains("one", Read("first.log"));
            Assert.DoesNotContain("two", Read("first.log"));
            Assert.Contains("two", Read("second.log"));
            Assert.Null(Ui.Field<StreamWriter>(first, "_fileWriter"));
        }

        [Fact]
        public void AnUndeclaredLoggerRefDoesNotBreakWriting()
        {
            // The root references a logger that is never declared; these writes must complete
            // without throwing.
            Config("<root><logger-ref name='nowhere' /></root>");
            LogManager.Write("nothing to write to");
            LogManager.Trace("still nothing");
        }

        [Fact]
        public void RollingBySizeKeepsAtMostTheBackupLimit()
        {
            // At a 10-byte limit, every entry outgrows the file and rolls it, yet only two backups
            // remain after five writes, and the current file holds only the last entry.
            Config(@"<logger name='rolling'><param name='file' value='DIR/size.log' /><param name='maxFileSize' value='10' /><param name='maxRollingBackups' value='2' /></logger>
  <root><logger-ref name='rolling' /></root>");
            for (int i = 0; i < 5; i++)
                LogManager.Write("entry " + i);

            var backups = Directory.GetFiles(_dir, "size.log.*").Where(f => !f.EndsWith("size.log")).ToArray();
            Assert.Equal(2, backups.Length);
            Assert.Contains("entry 4", Read("size.log"));
            Assert.DoesNotContain("entry 3", Read("size.log"));
        }

        [Fact]
        public void RollingByDateStartsANewFileWhenTheFormattedDateChanges()
        {
            Config(@"<logger name='rolling'><param name='file' value='DIR/date.log' /><param name='datePattern' value='yyyyMMddHHmmss' /></logger>
  <root><logger-ref name='rolling' /></root>");
            // Waiting until the clock is in the first half of a second keeps the next two writes
            // inside one second, so they share a file; the 1.1-second sleep then crosses into the
            // next second and forces a roll.
            while (DateTime.Now.Millisecond > 500)
                Thread.Sleep(10);
            LogManager.Write("before");
            LogManager.Write("same second");
            Thread.Sleep(1100);
            LogManager.Write("after");

            var backup = Directory.GetFiles(_dir, "date.log.*").Single(f => !f.EndsWith("date.log"));
            Assert.Contains("before", File.ReadAllText(backup));
            Assert.Contains("same second", File.ReadAllText(backup));
            Assert.DoesNotContain("before", Read("date.log"));
            Assert.Contains("after", Read("date.log"));
        }

        [Fact]
        public void AppConfigTraceAndLogWriteThroughLogManager()
        {
            Config(@"<logger name='list' type='ValdaZa.Core.Tests.ListLogger, ValdaZa.Core.Tests' /><root><logger-ref name='list' /></root>");
            // Both calls reach the configured list logger through LogManager, as a Trace entry and
            // as an Error entry with the exception text appended.
            AppConfig.Trace("network trace");
            AppConfig.Log("network error", new System.Net.Sockets.SocketException(10061));

            Assert.Equal("Trace network trace", ListLogger.Entries[0]);
            Assert.StartsWith("Error network error: System.Net.Sockets.SocketException", ListLogger.Entries[1]);
        }

        [Fact]
        public void AThrowingHttpHandlerAnswers500AndLogsTheRequestWithCredentialsMasked()
        {
            Config(@"<logger name='list' type='ValdaZa.Core.Tests.ListLogger, ValdaZa.Core.Tests' /><root><logger-ref name='list' /></root>");
            // This test starts its own server because it needs this test's logger config in effect
            // while the handler throws.
            var server = new WebServer();
            int port = NetServerTests.FreePort();
            server.Listen(port);
            try
            {
                using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", port))
                {
                    // The Authorization value must show up only as *** in the logged request,
                    // never as sent.
                    var request = System.Text.Encoding.ASCII.GetBytes("GET /throw?q=1 HTTP/1.1\r\nHost: x\r\nAuthorization: Basic c2VjcmV0\r\n\r\n");
                    client.GetStream().Write(request, 0, request.Length);
                    Assert.Equal(500, HttpServerTests.Read(client.GetStream()).Status);
                }
            }
            finally
            {
                server.OnStop();
            }

            // The failure is logged with type File, together with the exception message, the
            // request line, the query values and the masked header.
            var entry = ListLogger.Entries.Single(e => e.StartsWith("File "));
            Assert.Contains("handler failed", entry);
            Assert.Contains("HTTP_REQUEST: GET /throw?q=1 HTTP/1.1", entry);
            Assert.Contains("q: 1", entry);
            Assert.Contains("Authorization: ***", entry);
            Assert.DoesNotContain("c2VjcmV0", entry);
        }

        [Fact]
        public void AFailingConnectIsLoggedOnlyEveryTenthAttempt()
        {
            // Nothing listens on the free port, so every Connect fails, and the callback counts
            // the ECONNECT events.
            Config(@"<logger name='list' type='ValdaZa.Core.Tests.ListLogger, ValdaZa.Core.Tests' /><root><logger-ref name='list' /></root>");
            var failures = 0;
            var client = new LineClient
            {
                Settings = new TCP_ConnectionSetting("Host=127.0.0.1;Port=" + NetServerTests.FreePort()),
                EventCallback = (c, reason, state) => { if (reason == NET_EVENT_REASON.ECONNECT) Interlocked.Increment(ref failures); },
            };
            for (int attempt = 1; attempt <= 11; attempt++)
            {
                client.Connect();
                // Each failure is awaited before the next attempt, so exactly eleven failures
                // happen in order, and they produce exactly one Error entry.
                Ui.WaitUntil(() => failures == attempt, "failed attempt " + attempt);
            }

            var logged = ListLogger.Entries.Where(e => e.Contains("An error occurred while connecting")).ToList();
            Assert.Single(logged);
            Assert.StartsWith("Error ", logged[0]);
        }

        [Fact]
        public void Log4NetFactoryHandsEntriesToLog4NetAtItsLevels()
        {
            Directory.CreateDirectory(_dir);
            var config = Path.Combine(_dir, "log4net.config");
            // The root level INFO hides Debug, and the pattern writes "LEVEL message" on each
            // line.
            File.WriteAllText(config, @"<log4net>
  <appender name='file' type='log4net.Appender.FileAppender'>
    <file value='" + Path.Combine(_dir, "log4net.log") + @"' />
    <layout type='log4net.Layout.PatternLayout'><conversionPattern value='%level %message%newline' /></layout>
  </appender>
  <root><level value='INFO' /><appender-ref ref='file' /></root>
</log4net>");

            LogManager.LogFactory = new Log4NetFactory(config);
            var logger = LogManager.GetLogger(typeof(LoggingTests));
            logger.Debug("hidden debug");
            logger.Write("shown info", LogType.Information);
            logger.Write(new Exception("bad"), "shown error");
            // Shutting log4net down flushes and closes the file appender, so the file is complete
            // before it is read.
            log4net.LogManager.Shutdown();

            var text = Read("log4net.log");
            Assert.DoesNotContain("hidden debug", text);
            Assert.Contains("INFO shown info", text);
            Assert.Contains("ERROR shown error", text);
        }
    }
}
