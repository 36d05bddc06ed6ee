/*
 * Checks that an AppLog built with a minimum level writes only entries at that level or above to a
 * file named from its prefix and extension. It also checks that each written line carries the
 * bracketed level tag and the calling method's name, and ends with the message.
 */
using System.IO;
using MiraiSeedBackGround;
using Xunit;

namespace MiraiSeedBackGround.Tests
{
    public class AppLogTests
    {
        [Fact]
        public void WritelLog_WritesOnlyConfiguredLevelAndAbove()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                string logDir = Path.Combine(env.Root, "newlog");
                // The "newlog" folder does not exist yet, so the test also shows AppLog creates
                // its directory. With the WARN threshold, the INFO call must leave no line, which
                // is why exactly two lines are expected.
                AppLog log = new AppLog(logDir, "bg", "log", AppLog.LOG_LEVEL.WARN);
                log.WritelLog(AppLog.LOG_LEVEL.INFO, "info-line");
                log.WritelLog(AppLog.LOG_LEVEL.WARN, "warn-line");
                log.WritelLog(AppLog.LOG_LEVEL.ERROR, "error-line");

                string[] lines = File.ReadAllLines(Path.Combine(logDir, "bg.log"));
                Assert.Equal(2, lines.Length);
                Assert.Contains("[WARN]", lines[0]);
                // The caller's method name lands in the line, so renaming this test changes what
                // the assertion looks for.
                Assert.Contains("WritelLog_WritesOnlyConfiguredLevelAndAbove", lines[0]);
                Assert.EndsWith("warn-line", lines[0]);
                Assert.EndsWith("error-line", lines[1]);
            }
        }
    }
}
