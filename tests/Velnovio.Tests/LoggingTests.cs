/*
 * Checks that Logger and ClientLogger reach log4net at the right level, with or without an
 * exception, and that LoggerModule binds both by name in Ninject. xUnit builds a new instance for
 * each test, so the constructor rewires the log4net logger named after Logger before every test.
 * Each test then reads back what the in-memory appender captured.
 */
using System;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Ninject;
using Velnovio.Logging;
using Xunit;
using ILogger = Velnovio.Logging.ILogger;
using Logger = Velnovio.Logging.Logger;

namespace Velnovio.Tests
{
    /// <summary>
    /// Covers Logger and ClientLogger writing through log4net by level, and the LoggerModule
    /// bindings. log4net state is global, so every logging test lives in this one class and each
    /// test starts with a fresh MemoryAppender on Logger's log4net logger set to Info.
    /// </summary>
    public class LoggingTests
    {
        private readonly Logger _logger;
        private readonly MemoryAppender _appender = new MemoryAppender();

        public LoggingTests()
        {
            // Logger's constructor reloads the XML configuration, so attach the appender afterwards.
            _logger = new Logger();

            // The repository is looked up by Logger's assembly and the logger by Logger's full
            // type name; the ClientLogger test shows ClientLogger writes to this same logger.
            var hierarchy = (Hierarchy)LogManager.GetRepository(typeof(Logger).Assembly);
            var log = (log4net.Repository.Hierarchy.Logger)hierarchy.GetLogger(typeof(Logger).FullName);
            // Removing the configured appenders keeps output from the XML configuration and from
            // earlier tests out of this test's appender.
            log.RemoveAllAppenders();
            log.AddAppender(_appender);
            // Info is the cut-off the level test relies on: Debug is dropped, while Info and above
            // are kept. Threshold All keeps the repository itself from filtering anything further.
            log.Level = Level.Info;
            hierarchy.Threshold = Level.All;
            hierarchy.Configured = true;
        }

        private LoggingEvent[] Events()
        {
            // GetEvents returns what the appender has captured so far, in logging order.
            return _appender.GetEvents();
        }

        [Fact]
        public void ErrorAndWarn_RecordExceptionOnlyWhenGiven()
        {
            var ex = new InvalidOperationException("boom");

            _logger.Error("error with ex", ex);
            _logger.Error("error alone");
            _logger.Warn("warn with ex", ex);
            _logger.Warn("warn alone");

            LoggingEvent[] events = Events();
            Assert.Equal(new[] { "error with ex", "error alone", "warn with ex", "warn alone" },
                events.Select(e => e.RenderedMessage));
            Assert.Equal(new[] { Level.Error, Level.Error, Level.Warn, Level.Warn }, events.Select(e => e.Level));
            Assert.Same(ex, events[0].ExceptionObject);
            // The overloads called without an exception leave ExceptionObject null.
            Assert.Null(events[1].ExceptionObject);
            Assert.Same(ex, events[2].ExceptionObject);
            Assert.Null(events[3].ExceptionObject);
        }

        [Fact]
        public void LevelsBelowTheConfiguredLevelAreNotWritten()
        {
            _logger.Debug("hidden");
            _logger.Info("shown");

            Assert.Equal(new[] { "shown" }, Events().Select(e => e.RenderedMessage));
            Assert.Equal(Level.Info, Events()[0].Level);
        }

        [Fact]
        public void ClientLogger_WritesThroughTheSameLog4netLogger()
        {
            new ClientLogger().Info("from client");

            LoggingEvent logged = Assert.Single(Events());
            Assert.Equal("from client", logged.RenderedMessage);
            Assert.Equal(typeof(Logger).FullName, logged.LoggerName);
        }

        [Fact]
        public void LoggerModule_BindsNewClientLoggersAndASingletonLogger()
        {
            using (var kernel = new StandardKernel(new LoggerModule()))
            {
                ILogger client = kernel.Get<ILogger>("ClientLogger");
                Assert.IsType<ClientLogger>(client);
                // Each request for ClientLogger gives a new instance, while Logger is a singleton
                // within the kernel.
                Assert.NotSame(client, kernel.Get<ILogger>("ClientLogger"));

                ILogger logger = kernel.Get<ILogger>("Logger");
                Assert.IsType<Logger>(logger);
                Assert.Same(logger, kernel.Get<ILogger>("Logger"));
            }
        }
    }
}
