/*
 * Runs a SharePoint client query through ExecuteQueryRetry, using the retry count, interval and
 * user-agent set on SPWrapperBase, and times it with a Stopwatch. A non-blank method label adds a
 * PERF console line with the elapsed milliseconds, on success and on failure. A failure also
 * prints its inner exception message and is rethrown as a new Exception whose message carries the
 * error text.
 */
using System;
using System.Diagnostics;
using Microsoft.SharePoint.Client;
namespace Zenlatro.SiteDeployer.Common
{
    public static class ClientContextExtensions
    {
        public static void ExecuteQuery(this ClientRuntimeContext ctx, string method)
        {

            var stopwatch = new Stopwatch();
            try
            {
                stopwatch.Start();
                ctx.ExecuteQueryRetry(SPWrapperBase.SPContextRetryCount, SPWrapperBase.SPContextRetryInterval,
                    SPWrapperBase.SPContextUserAgentInformation);
                stopwatch.Stop();
                if (!String.IsNullOrWhiteSpace(method))
                {
                    Console.WriteLine($"PERF - Method {method} - SP Call Time  => {stopwatch.Elapsed.TotalMilliseconds} (ms)");
                }
            }
            catch (Exception e)
            {
                stopwatch.Stop();
                if (!String.IsNullOrWhiteSpace(method))
                {
                    Console.WriteLine($"PERF - Method - {method} - SP Call Time  => {stopwatch.Elapsed.TotalMilliseconds} (ms)", e);
                }
                if (e.InnerException != null)
                {
                    Console.WriteLine($"Inner Exception: {e.InnerException.Message}", e.InnerException);
                }
                // The caught exception becomes the inner exception, so its type and stack trace
                // stay reachable.
                throw new Exception($"Site Deployer Encountered an error connecting to Sharepoint: {e.Message}",e);
            }
        }
    }
}
