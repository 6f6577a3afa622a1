/*
 * Implements ILogger by forwarding each call to Serilog's global Log.Logger, which TraceListener
 * configures. Every method first asks Log.IsEnabled for its level, so calls below the minimum skip
 * the string building. All work sits inside a try/catch that discards any exception, so a failing
 * log call never reaches the caller. Critical and the Error overloads append a semicolon and
 * Environment.StackTrace, recording where the log call was made. The template overloads of Info
 * and Warning fall back to the single-string overloads when no property values are given.
 */
using Serilog;
using System;

namespace Zenlatro.Logging
{
    public class SerilogListener: ILogger
    {
        public void Critical(string message)
        {
            try
            {

                // Critical is written at Serilog's Fatal level, the highest one.
                if (Log.IsEnabled(Serilog.Events.LogEventLevel.Fatal))
                {
                    Log.Logger.Fatal(message + ";" + Environment.StackTrace);
                }
                if (LogSettings.SystemDiagnosticsTrace)
                {
                }
            }
            catch (Exception)
            {

            }
        }
        public void Error(string message)
        {
            try
            {

                if (Log.IsEnabled(Serilog.Events.LogEventLevel.Error))
                {
                    Log.Logger.Error(message + ";" + Environment.StackTrace);
                }
                if (LogSettings.SystemDiagnosticsTrace)
                {
                }
            }
            catch (Exception)
            {

            }
        }
        public void Error(string message, Exception ex)
        {
            try
            {

                if (Log.IsEnabled(Serilog.Events.LogEventLevel.Error))
                {
                    // The exception is passed as Serilog's exception argument, which the file
                    // output template prints on the lines after the message.
                    Log.Logger.Error(ex, message + ";" + Environment.StackTrace);
                }
                if (LogSettings.SystemDiagnosticsTrace)
                {
                }
            }
            catch (Exception)
            {

            }
        }
        public void Error(Exception ex)
        {
            try
            {

                if (Log.IsEnabled(Serilog.Events.LogEventLevel.Error))
                {
                    // With no message supplied, the call-site stack trace becomes the message
                    // text.
                    Log.Logger.Error(ex, Environment.StackTrace);
                }
                if (LogSettings.SystemDiagnosticsTrace)
                {
                }
            }
            catch (Exception)
            {

            }
        }
        public void Debug(string message)
        {
            try
            {

                // Debug sits one level above Verbose, so the default LogLevel of 4 filters it out.
                if (Log.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                {
                    Log.Logger.Debug(message);
                }
                if (LogSettings.SystemDiagnosticsTrace)
                {
                }
            }
            catch (Exception)
            {

            }
        }
        public void Warning(string message)
        {
            try
            {

                if (Log.IsEnabled(Serilog.Events.LogEventLevel.Warning))
                {
                    Log.Logger.Warning(message);
                }
                if (LogSettings.SystemDiagnosticsTrace)
                {
                }
            }
            catch (Exception)
            {

            }
        }
        public void Warning(string messageTemplate, params object[] propertyValues)
        {
            try
            {
                // A null or empty values array is routed to the single-argument overload, giving
                // the same output as a plain Warning call.
                if (propertyValues == null || propertyValues.Length == 0)
                {
                    Warning(messageTemplate);
                    return;
                }
                if (Log.IsEnabled(Serilog.Events.LogEventLevel.Warning))
                {
                    // Serilog fills the template's placeholders from propertyValues in order, e.g.
                    // "User {Id}" with 7 logs "User 7".
                    Log.Logger.Warning(messageTemplate, propertyValues);
                }
                if (LogSettings.SystemDiagnosticsTrace)
                {
                }
            }
            catch (Exception)
            {

            }
        }
        public void Info(string message)
        {
            try
            {

                if (Log.IsEnabled(Serilog.Events.LogEventLevel.Information))
                {
                    Log.Logger.Information(message);
                }
                if (LogSettings.SystemDiagnosticsTrace)
                {
                }
            }
            catch (Exception)
            {

            }
        }
        public void Info(string messageTemplate, params object[] propertyValues)
        {
            try
            {
                // Same fallback as the Warning template overload: no values means a plain Info
                // call.
                if (propertyValues == null || propertyValues.Length == 0)
                {
                    Info(messageTemplate);
                    return;
                }
                if (Log.IsEnabled(Serilog.Events.LogEventLevel.Information))
                {
                    Log.Logger.Information(messageTemplate, propertyValues);
                }
                if (LogSettings.SystemDiagnosticsTrace)
                {
                }
            }
            catch (Exception)
            {

            }
        }
        public void Verbose(string message)
        {
            try
            {

                // Verbose is Serilog's lowest level and passes only when LogLevel is configured as
                // 0.
                if (Log.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
                {
                    Log.Logger.Verbose(message);
                }
                if (LogSettings.SystemDiagnosticsTrace)
                {
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
