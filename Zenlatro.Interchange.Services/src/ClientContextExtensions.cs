/*
 * Extension methods that run SharePoint client queries through ExecuteQueryRetry and log the
 * elapsed time, together with the current request URL and a label supplied by the caller. The
 * async variant runs the synchronous one on a thread-pool task. Before it does, it sets
 * HttpContext so the log line can still read the request URL.
 */
using Zenlatro.Common;
using static Zenlatro.Logging.TraceEvents;
using Microsoft.SharePoint.Client;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Web;

namespace Zenlatro.Interchange.Services
{
    public static class ClientContextExtensions
    {
        /// <summary>
        /// Captured once, when the class is first initialised, from whatever context is current
        /// then; every later fallback reuses that same context.
        /// </summary>
        private static HttpContext ThreadContext = HttpContext.Current;

        public static Task ExecuteQueryAsync(this ClientContext clientContext, string method)
        {
                return Task.Run(() =>
                {
                    // Thread-pool threads may lack HttpContext.Current, so the captured context
                    // fills the gap, but only when none is set.
                    HttpContext.Current = HttpContext.Current ?? ThreadContext;
                    clientContext.ExecuteQuery(method);
                });
        }

        public static void ExecuteQuery(this ClientRuntimeContext ctx, string method)
        {
            var watch = new Stopwatch();
            try
            {
                watch.Start();
                // Retry count, delay and user agent are read from settings on every call.
                var actionMaxRetry = AppSettings.ActionMaxRetry;
                var actionRetryDelay = AppSettings.ActionRetryDelay;
                var userAgent = AppSettings.SpContextUserAgentInformation;
                ctx.ExecuteQueryRetry(actionMaxRetry, actionRetryDelay, userAgent);
                watch.Stop();
                Log.Debug(string.Format("PERF - REQ#{0} - {1} - SP Call Time  => {2} (ms)", HttpContext.Current?.Request?.RawUrl, method, watch.Elapsed.TotalMilliseconds));

            }
            catch (Exception e)
            {
                watch.Stop();
                // The failed call's time is logged with the exception, which is then rethrown
                // unchanged.
                Log.Error(string.Format("PERF - REQ#{0} - {1} - SP Call Time  => {2} (ms)", HttpContext.Current?.Request?.RawUrl, method, watch.Elapsed.TotalMilliseconds), e);
                throw;
            }
        }
    }
}
