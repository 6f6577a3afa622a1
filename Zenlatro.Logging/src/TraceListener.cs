/*
 * Builds Serilog's global logger from LogSettings, choosing either an Application Insights sink or
 * a rolling file sink. EnableEventListener, called from the TraceEvents static constructor,
 * creates the SerilogListener that clients log through and then configures the sink it writes to.
 * EnableListener re-reads the settings blob first, so calling it again applies changed settings by
 * replacing Log.Logger.
 */
using Microsoft.ApplicationInsights.Extensibility;
using Serilog;
using Serilog.Core;
using Serilog.Sinks.File;

namespace Zenlatro.Logging
{
    public class TraceListener
    {
        /// <summary>
        /// Enable (active) an event listener, which sits and waits for someone to log an event.
        /// </summary>
        /// <returns>A new ILogger instance</returns>
        internal static ILogger EnableEventListener()
        {
            ILogger logger = new SerilogListener();
            EnableListener();
            return logger;
        }

        public static void EnableListener()
        {
            LogSettings.UpdateLogSettings();
            // Only "appinsight", in any letter case, selects Application Insights; every other
            // value, including the default "FlatFile", writes to files.
            switch (LogSettings.LogListener.ToLower())
            {

                case "appinsight":
                    EnableSerilogAppInsightListener(LogSettings.LogLevel);
                    break;
                default:
                    EnableSerilogFlatFileListener(LogSettings.LogLevel);
                    break;
            }
        }
        internal static void EnableSerilogAppInsightListener(int eventLevel)
        {
            // The Information start level is replaced at once by the configured LogLevel cast to
            // LogEventLevel, e.g. 2 gives Information.
            var levelSwitch = new LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information)
            {
                MinimumLevel = (Serilog.Events.LogEventLevel)eventLevel
            };
            // Events are sent as Application Insights traces through the active telemetry
            // configuration.
            Serilog.Log.Logger = new Serilog.LoggerConfiguration().MinimumLevel.ControlledBy(levelSwitch)
                    .Enrich.FromLogContext()
                    .WriteTo.ApplicationInsights(TelemetryConfiguration.Active, Serilog.TelemetryConverter.Traces)
                    .CreateLogger();
        }
        internal static void EnableSerilogFlatFileListener(int eventLevel)
        {
            var levelSwitch = new LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information)
            {
                MinimumLevel = (Serilog.Events.LogEventLevel)eventLevel
            };
            // Seconds between disk flushes; a non-numeric LogInterval throws FormatException here.
            int LogInterval = System.Convert.ToInt32(LogSettings.LogInterval);
            // The path is the log folder plus prefix, e.g. logs\akappmgr.log, and daily and
            // size-based rolling add the date and a sequence number to that name. A Verbose sink
            // minimum leaves all filtering to the level switch. The file is shared between
            // processes, capped at LogFileSize megabytes, and the 30 newest files are kept.
            Serilog.Log.Logger = new Serilog.LoggerConfiguration()
               .MinimumLevel.ControlledBy(levelSwitch)
               .Enrich.FromLogContext()
               .WriteTo.File(LogSettings.RemoteFileConnection + LogSettings.LogPrefix + ".log",
                Serilog.Events.LogEventLevel.Verbose,
                "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                null,
                LogSettings.LogFileSize * 1024 * 1024,//fileSizeLimitBytes
                            null,
                            false,//buffered
                            true,//shared
                            new System.TimeSpan(0, 0, LogInterval),//flushToDiskInterval
                            Serilog.RollingInterval.Day,//rollingInterval
                            true,//rollOnFileSizeLimit
                            30//retainedFileCountLimit
                              ).CreateLogger();
        }
    }
}
