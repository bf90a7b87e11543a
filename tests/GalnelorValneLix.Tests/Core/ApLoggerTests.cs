using System;
using Galnelor.ValneLix.Core.Logging;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace GalnelorValneLix.Tests.Core
{
    public class ApLoggerTests
    {
        [Fact]
        public void WritesThroughNLog()
        {
            var target = new MemoryTarget { Layout = "${logger}|${level}|${message}|${exception:format=message}" };
            SimpleConfigurator.ConfigureForTargetLogging(target, LogLevel.Info);

            IApLogger logger = new ApLogger("Core");
            logger.Info("started");
            logger.Error(new InvalidOperationException("boom"), "failed");

            Assert.Equal(new[] { "Core|Info|started|", "Core|Error|failed|boom" }, target.Logs);
        }
    }
}
