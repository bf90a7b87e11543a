using System;
using System.IO;
using System.Linq;
using Welronix.Log;
using Welronix.Util;
using Xunit;

namespace GalnelorValneLix.Tests.Welronix
{
    /// <summary>XmlSettings and the LogManager are process-wide: these tests run alone, after the others.</summary>
    [CollectionDefinition("Process-wide settings", DisableParallelization = true)]
    public class ProcessWideSettings { }

    /// <summary>XmlSettings and the LogManager that reads its writers from them (one shared settings file).</summary>
    [Collection("Process-wide settings")]
    public class SettingsAndLogTests : TempFolderTest
    {
        public override void Dispose()
        {
            XmlSettings.Release();
            base.Dispose();
        }

        [Fact]
        public void XmlSettingsAreSavedAndReadBack()
        {
            Settings s = XmlSettings.NewFromFile("Settings.xml", dir, "App", false);
            s["Server"].SetString("Host", "127.0.0.1");
            s["Server"].SetInt("Port", 8080);
            s.SetInt64("Big", 1L << 40);
            s.SetBool("Enabled", true);
            Assert.Throws<FormatException>(() => s.SetInt("Bad", "x", true));
            XmlSettings.Release();

            Assert.True(File.Exists(Path.Combine(dir, "Settings.xml")));
            Settings back = XmlSettings.NewFromFile("Settings.xml", dir, "App", true);
            Assert.Equal(new[] { "Server" }, back.GetSubKeys());
            Assert.Equal("127.0.0.1", back["Server"].GetString("Host"));
            Assert.Equal(8080, back["Server"].GetInt("Port"));
            Assert.Equal(1L << 40, back.GetInt64("Big"));
            Assert.True(back.GetBool("Enabled"));
            Assert.Equal(5, back.GetInt("Missing", 5));
        }

        [Fact]
        public void XmlSettingsReadAVersion1File()
        {
            File.WriteAllText(Path.Combine(dir, "Settings.xml"), "<welronix><settings version='1'><App ntype='Key'>" +
                "<Server ntype='Key'><Host ntype='StrValue'>10.0.0.1</Host></Server></App></settings></welronix>");
            Settings s = XmlSettings.NewFromFile("Settings.xml", dir, "App", true);
            Assert.Equal("10.0.0.1", s["Server"].GetString("Host"));
            Assert.Equal("10.0.0.1", new XmlSettings("App", true)["Server"].GetString("Host"));
        }

        [Fact]
        public void LoggerWritesToItsFileAndTheConsole()
        {
            Settings log = XmlSettings.NewFromFile("Settings.xml", dir, "Log", false);
            // The file writer's directory is read once per process: with none set it is "log" beside Welronix.dll.
            string logDir = Path.Combine(Path.GetDirectoryName(typeof(FileLogWriter).Assembly.Location), "log");
            if (Directory.Exists(logDir))
                foreach (string old in Directory.GetFiles(logDir, "unit_*.log")) File.Delete(old);
            log["Writers"]["Welronix.Log.FileLogWriter"].SetString("Directory", logDir);
            log["Writers"]["Welronix.Log.ConsoleLogWriter"].SetBool("Debug", false);
            // Another part's test may have built the manager from other settings already.
            if (LogManager.HasInstance) LogManager.Instance.Release();
            var console = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(console);
            try
            {
                Logger logger = LogManager.Instance.GetLogger("unit");
                logger.Info("Job.Run", "started");
                logger.Debug("Job.Run", "hidden");
                logger.Error("Job.Run", "failed");
                logger.Warning("slow");
                Assert.Equal(1, logger.ErrorCount);
            }
            finally
            {
                LogManager.Instance.Release();
                Console.SetOut(stdout);
            }

            string[] lines = File.ReadAllLines(Directory.GetFiles(logDir, "unit_*.log").Single());
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("Info Job.Run started", lines[0]);
            Assert.EndsWith("Error Job.Run failed", lines[1]);
            Assert.EndsWith("Warning SettingsAndLogTests.LoggerWritesToItsFileAndTheConsole slow", lines[2]);
            Assert.Contains("Error: failed", console.ToString());
        }
    }
}
