/*
 * Writes an error line tagged with a fresh GUID through TraceEvents, flushes Serilog, and then
 * checks that some log file returned by LogSettings holds it after "[ERR] ".
 */
using System;
using System.Linq;
using Xunit;
using Zenlatro.Logging;

namespace Zenlatro.Interchange.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void ErrorLineIsWrittenToTheLogFile()
        {
            var line = "log line " + Guid.NewGuid();
            TraceEvents.Log.Error(line);
            // This flushes buffered events, so the line is in the files before they are read back.
            Serilog.Log.CloseAndFlush();

            var texts = LogSettings.GetLogFiles().Select(f => System.Text.Encoding.UTF8.GetString(LogSettings.GetLogFile(f)));
            Assert.Contains(texts, t => t.Contains("[ERR] " + line));
        }
    }
}
