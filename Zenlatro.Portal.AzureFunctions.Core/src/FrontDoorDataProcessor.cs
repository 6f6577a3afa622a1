/*
 * Builds monthly request counts per custom domain from Azure Front Door metrics and stores them in
 * the ClientRequestData table. For each primary DNS config whose DNS name and environment appear
 * in the configured lists, it gets an ARM token and loads that deployment's site and headless
 * subscription requests. It then queries metrics grouped by custom domain for the current month to
 * date and for PopulateMonths earlier months. Rows from a separate headless Front Door are merged
 * in. Each domain is matched first to a site request, then to a headless request, and matches are
 * written as RequestCountData rows; unmatched domains are logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.Reports;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Zenlatro.Portal.AzureFunctions.Core;

public static class FrontDoorDataProcessor
{
    /// <summary>
    /// Read once at type load. DNSName and EnvironmentName are comma-separated lists that select
    /// which deployments get processed.
    /// </summary>
    private static readonly string AzureConnectionString = Environment.GetEnvironmentVariable("AzureConnectionString") ?? string.Empty;
    private static readonly string EnvironmentName = Environment.GetEnvironmentVariable("EnvironmentName") ?? string.Empty;
    private static readonly string DnsName = Environment.GetEnvironmentVariable("DNSName") ?? string.Empty;
    /// <summary>
    /// Sets how many whole previous months are recomputed besides the current one; the default is
    /// 1. A non-numeric value makes int.Parse throw when the class is first used.
    /// </summary>
    private static readonly int PopulateMonths = int.Parse(Environment.GetEnvironmentVariable("PopulateMonths") ?? "1");

    /// <summary>
    /// Both table managers are created once at type load and shared by every invocation.
    /// </summary>
    private static readonly TableManager _portalTable = new(AzureConnectionString, "Subscriptions");
    private static readonly TableManager _dataTable = new(AzureConnectionString, "ClientRequestData");
    /// <summary>
    /// Sent as the api-version parameter on every metrics request.
    /// </summary>
    private const string ApiVersion = "2024-09-01";

    /// <summary>
    /// Returns a task that the caller awaits, so the invocation lasts until processing ends.
    /// </summary>
    public static async Task ProcessFrontDoorRequestReport(ILogger log)
    {
        log.LogInformation("ProcessFrontDoorRequestReport Started");
        try
        {
            // Split entries are not trimmed. A space after a comma becomes part of the name, and
            // that entry then matches no config exactly.
            var dnsNameList = DnsName.Split(',');
            // Only DNS configs flagged as primary are considered.
            var subscriptionList = _portalTable.RetrieveEntities<DnsConfig>($"Type eq '{nameof(Options.DC)}' and IsPrimary eq true");
            var environmentNameList = EnvironmentName.Split(",");

            DateTime today = DateTime.UtcNow;
            // The current range ends at the present moment, so each run recomputes the
            // month-to-date count.
            var currentMonthEnd = today ;
            var currentMonthStart = new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Utc);

            var dateRanges = new List<(DateTime start, DateTime end)>();
            dateRanges.Add((currentMonthStart, currentMonthEnd));
           Console.WriteLine($"Current Month: {currentMonthStart:yyyy-MM-dd} to {currentMonthEnd:yyyy-MM-dd}");

            // For i = 1, the range runs from the first day of the previous month to the first day
            // of this month. In March with PopulateMonths 2, this adds February and January.
            // AddMonths crosses year boundaries, so in January i = 1 gives the previous December.
            for (int i = 1; i <= PopulateMonths; i++)
            {
                var start = currentMonthStart.AddMonths(-i);
                var end = currentMonthStart.AddMonths(-i + 1);
                dateRanges.Add((start, end));
                Console.WriteLine($"Previous Month {i}: {start:yyyy-MM-dd} to {end:yyyy-MM-dd}");
            }

            // Run-wide counters feed the final summary log.
            int totalDomainsProcessed = 0;
            int totalRowsRetrievedAll = 0;
            int totalRowsAfterMergeAll = 0;
            int totalInsertedAll = 0;
            int totalSkippedAll = 0;

            foreach (var domain in subscriptionList)
            {
                // Both lists must contain the config's values exactly, because Contains on a
                // string array compares with case sensitivity.
                if (environmentNameList.Contains(domain.Environment) && dnsNameList.Contains(domain.DnsName))
                {
                    log.LogInformation("Generating Request Count data for " + domain.DnsName + "-" + domain.Environment);
                    totalDomainsProcessed++;

                    int domainRowsRetrieved = 0;
                    int domainRowsAfterMerge = 0;
                    int domainInserted = 0;
                    int domainSkipped = 0;

                    // Credentials come from the DNS config. The token is fetched before any
                    // metrics call, and one manager serves every range and both Front Doors of
                    // this deployment.
                    var msManager = new MicrosoftManager(domain.TenantId, domain.ClientId, domain.ClientSecret, TokenType.ARMToken);

                    await msManager.InitializeAccessToken();

                    // Query AppManager requests by Type = 0 (new AppManager) only.
                    var appManagerRequests = _portalTable.RetrieveEntities<SubscriptionRequest>($"(Type eq '{ProvisionRequestType.site.ToString()}' and DnsName eq '{domain.DnsName}' and Environment eq '{domain.Environment}')");
                    // Query Headless requests (Type= 1 or Type=4 (Old HeadlessOnly) type for HeadlessOnly).
                    var headlessRequests = _portalTable.RetrieveEntities<HeadlessSubscriptionRequest>($"((Type eq '{ProvisionRequestType.headless.ToString()}' or Type eq '{ProvisionRequestType.HeadlessOnly.ToString()}') and DnsName eq '{domain.DnsName}' and Environment eq '{domain.Environment}')");

                    // The subscription requests were loaded once per deployment and are reused for
                    // every date range.
                    foreach (var (startDate, endDate) in dateRanges)
                    {
                        // Requests daily counts split by custom domain, covering both protocols
                        // through the repeated protocols key. Dates are sent in round-trip ISO
                        // 8601 format, escaped for the query string.
                        var queryParams = new List<string>
                        {
                            $"api-version={ApiVersion}",
                            $"dateTimeBegin={Uri.EscapeDataString(startDate.ToString("o"))}",
                            $"dateTimeEnd={Uri.EscapeDataString(endDate.ToString("o"))}",
                            "metrics=clientRequestCount",
                            "groupBy=customDomain",
                            "granularity=P1D",
                            "protocols=https",
                            "protocols=http"
                        };

                        var queryString = string.Join("&", queryParams);


                        // Each AP Manager/Headless instance has its own Front Door, and the Custom Domains (App Domain and Headless Domain) are part of it.
                        // From the subscription, we need to read the Custom Domains redirected to this Front Door.
                        var rows = await GetAggregatedResultsAsync(domain.SubscriptionId, domain.FrontDoorName, domain.FrontDoorResourceGroup, queryString, msManager, log);


                        // Is the Headless Front Door different from the Main, if it is we need to call it again.
                        if (domain.FrontDoorName != domain.HeadlessFrontDoorName)
                        {
                            // The headless Front Door is looked up in the main Front Door's
                            // resource group.
                            var rowsHeadless = await GetAggregatedResultsAsync(domain.SubscriptionId, domain.HeadlessFrontDoorName, domain.FrontDoorResourceGroup, queryString, msManager, log);

                            if (rowsHeadless.Count > 0)
                            {
                                log.LogInformation($"Retrieved {rowsHeadless.Count} rows from headless front door {domain.HeadlessFrontDoorName} for {domain.DnsName}-{domain.Environment} for {startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}");
                                foreach (var headlessRow in rowsHeadless)
                                {
                                    // A domain served by both Front Doors ends up as one row whose
                                    // total is the sum; for example, 120 on the main one plus 30
                                    // on the headless one gives 150. Domains found only on the
                                    // headless Front Door are appended.
                                    var existingRow = rows.FirstOrDefault(r => string.Equals(r.Domain, headlessRow.Domain, StringComparison.OrdinalIgnoreCase));
                                    if (existingRow != null)
                                    {
                                        existingRow.TotalRequests += headlessRow.TotalRequests;
                                    }
                                    else
                                    {
                                        rows.Add(headlessRow);
                                        totalRowsRetrievedAll++;
                                    }
                                }
                            }
                        }

                        // Map rows to AppManager requests first, then to Headless requests as fallback
                        foreach (var row in rows)
                        {
                            // Try 1: Match AppManager site by SiteName or custom domain
                            var appManagerRequest = appManagerRequests.FirstOrDefault(a =>
                                string.Equals(a.SiteName, row.Domain, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(a.AppManagerCustomDomain, row.Domain, StringComparison.OrdinalIgnoreCase));

                            // A domain matching a site request by site name or custom domain
                            // becomes a site row. The headless lookup is never tried for it, so
                            // site requests take precedence.
                            if (appManagerRequest != null)
                            {
                                // Month fields come from the range start, so each row is labelled
                                // with its own month. YearMonthSort turns month 3 of year Y into
                                // Y*100+3, so a numeric sort follows calendar order across years.
                                var entity = new RequestCountData
                                {
                                    TenantId = appManagerRequest.TenantId,
                                    Type = appManagerRequest.Type,
                                    Domain = row.Domain,
                                    AppManagerDomain = appManagerRequest.SiteName,
                                    AppManagerCustomDomain = appManagerRequest.AppManagerCustomDomain,
                                    Environment = appManagerRequest.Environment ?? domain.Environment,
                                    Company = appManagerRequest.Company,
                                    DnsName = domain.DnsName,
                                    TotalRequests = row.TotalRequests,
                                    Year = startDate.Year,
                                    MonthNumber = startDate.Month,
                                    Month = startDate.ToString("MMMM"),
                                    YearMonthSort = startDate.Year * 100 + startDate.Month
                                };
                                entity.AssignPartitionKey();
                                entity.AssignRowKey();
                                // Each matched domain is written immediately, one table call per
                                // row. The continue skips the headless lookup.
                                _dataTable.InsertOrMergeEntity(entity);
                                domainInserted++;
                                totalInsertedAll++;
                                continue;
                            }
                            

                            // Try 2: Match Headless requests
                            var headlessRequest = headlessRequests.FirstOrDefault(h =>
                                string.Equals(h.SiteName, row.Domain, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(h.HeadlessCustomDomain, row.Domain, StringComparison.OrdinalIgnoreCase));

                            // Headless rows also carry the linked site names and fall back to the
                            // config's environment when they have none. A null tenant id is stored
                            // as empty text.
                            if (headlessRequest != null)
                            {
                                var entity = new RequestCountData
                                {
                                    TenantId = headlessRequest.TenantId ?? string.Empty,
                                    Type = headlessRequest.Type,
                                    Domain = row.Domain,
                                    AppManagerDomain = headlessRequest.AppManagerSiteName,
                                    AppManagerCustomDomain = headlessRequest.AppManagerCustomDomain,
                                    HeadlessDomain = headlessRequest.SiteName,
                                    HeadlessCustomDomain = headlessRequest.HeadlessCustomDomain,
                                    Environment = headlessRequest.Environment ?? domain.Environment,
                                    Company = headlessRequest.Company,
                                    DnsName = domain.DnsName,
                                    TotalRequests = row.TotalRequests,
                                    Year = startDate.Year,
                                    MonthNumber = startDate.Month,
                                    Month = startDate.ToString("MMMM"),
                                    YearMonthSort = startDate.Year * 100 + startDate.Month
                                };
                                entity.AssignPartitionKey();
                                entity.AssignRowKey();
                                _dataTable.InsertOrMergeEntity(entity);
                                domainInserted++;
                                totalInsertedAll++;
                                continue;
                            }

                            // No subscription request found — skip
                            log.LogWarning($"No subscription request found for domain '{row.Domain}' in DNS '{domain.DnsName}' environment '{domain.Environment}'. Skipping.");
                            // The counters are declared outside the range loop, so they accumulate
                            // across every range of this deployment.
                            domainSkipped++;
                            totalSkippedAll++;
                        }
                    
                        // Because the counters are not reset per range, the Inserted and Skipped
                        // values here are running totals for the deployment so far.
                        log.LogInformation($"DateRange {startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}: RetrievedRows={domainRowsRetrieved}, AfterMergeRows={domainRowsAfterMerge}, Inserted={domainInserted}, Skipped={domainSkipped}");
                    }

                    log.LogInformation($"Completed processing for {domain.DnsName}-{domain.Environment}: Inserted={domainInserted}, Skipped={domainSkipped}, RowsRetrieved={domainRowsRetrieved}, RowsAfterMerge={domainRowsAfterMerge}");
                }
            }

            log.LogInformation($"ProcessFrontDoorRequestReport Summary: DomainsProcessed={totalDomainsProcessed}, TotalRowsRetrieved={totalRowsRetrievedAll}, TotalRowsAfterMerge={totalRowsAfterMergeAll}, TotalInserted={totalInsertedAll}, TotalSkipped={totalSkippedAll}");
        }

        catch (Exception ex)
        {
            // An exception stops the remaining deployments and ranges. Only its message is logged,
            // and it is not rethrown, so the invocation still ends normally.
            log.LogError("ProcessFrontDoorRequestReport Failed: " + ex.Message);
        }

        log.LogInformation("ProcessFrontDoorRequestReport Completed");
    }

    /// <summary>
    /// Returns per-domain totals for one Front Door and one range. Any failure yields an empty
    /// list, so the caller simply has no rows to map.
    /// </summary>
    private static async Task<List<RequestCountData>> GetAggregatedResultsAsync(string subscriptionId, string frontDoorName, string frontDoorResourceGroup, string queryString, MicrosoftManager msManager, ILogger log)
    {
        try
        {
            // Use the metrics endpoint which supports groupBy=customDomain so we get per-domain data
            var metricsUrl = $"subscriptions/{subscriptionId}/resourceGroups/{frontDoorResourceGroup}/providers/Microsoft.Cdn/profiles/{frontDoorName}/getLogAnalyticsMetrics?{queryString}";

            using (HttpResponseMessage response = await msManager.GetAsync(metricsUrl))
            {
                // On a non-success status, the body is read only for the log and an empty list is
                // returned.
                if (!response.IsSuccessStatusCode)
                {
                    log.LogInformation($"Failed to retrieve metrics for {frontDoorName} in subscription {subscriptionId}. Status Code: {response.StatusCode}, Response: {await response.Content.ReadAsStringAsync()}");
                    return new List<RequestCountData>();
                }

                var responseString = await response.Content.ReadAsStringAsync();
                // A body that deserializes to null is passed on as is, and AggregateByDomain turns
                // it into an empty list.
                var metricsResponse = JsonConvert.DeserializeObject<FrontDoorMetricsResponse>(responseString);

                return AggregateByDomain(metricsResponse);
            }
        }
        catch (Exception ex)
        {
            log.LogError(
                $"Exception while retrieving metrics for {frontDoorName} in subscription {subscriptionId}: {ex.Message}");
            return new List<RequestCountData>();
        }
    }

    /// <summary>
    /// Aggregates metrics series by custom domain for clientRequestCount.
    /// Each series has Groups with dimension names (customDomain) and values.
    /// </summary>
    private static List<RequestCountData> AggregateByDomain(FrontDoorMetricsResponse? response)
    {
        // Domain keys ignore case, so series for the same domain in different casing merge into
        // one entry.
        var domainMap = new Dictionary<string, RequestCountData>(StringComparer.OrdinalIgnoreCase);

        if (response?.Series == null)
        {
            return new List<RequestCountData>();
        }

        foreach (var series in response.Series)
        {
            // Extract the customDomain group value
            var domainGroup = series.Groups?.FirstOrDefault(g =>
                string.Equals(g.Name, "customDomain", StringComparison.OrdinalIgnoreCase));

            var domain = domainGroup?.Value;
            // Series without a customDomain group, or with an empty value for it, are not counted.
            if (string.IsNullOrEmpty(domain))
            {
                continue;
            }

            // Sum all data point values for this series
            var totalValue = series.Data?.Sum(d => d.Value) ?? 0;

            // Get or create aggregate entry for this domain
            if (!domainMap.TryGetValue(domain, out var aggregate))
            {
                aggregate = new RequestCountData { Domain = domain };
                domainMap[domain] = aggregate;
            }

            // Only clientRequestCount adds to the total; any other metric still leaves an entry at
            // 0. The cast to long drops any fractional part.
            switch (series.Metric)
            {
                case "clientRequestCount":
                    aggregate.TotalRequests += (long)totalValue;
                    break;
            }
        }

        // Busiest domains come first. The caller appends headless-only domains after this order.
        return domainMap.Values.OrderByDescending(t => t.TotalRequests).ToList();
    }
}

/// <summary>
/// Shape of the metrics response that GetAggregatedResultsAsync deserializes. Newtonsoft matches
/// JSON names to these properties regardless of case, and only Series is read.
/// </summary>
public class FrontDoorMetricsResponse
{
    public DateTime DateTimeBegin { get; set; }
    public DateTime DateTimeEnd { get; set; }
    public string? Granularity { get; set; }
    public List<MetricSeries>? Series { get; set; }
}
