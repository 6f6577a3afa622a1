/*
 * Computes per-tenant record counts for configured environments and stores them as TenantData
 * rows. The DNS names and environment names come from comma-separated environment variables. For
 * each DNS name, the primary, enabled environment configurations whose environment is listed are
 * processed one at a time. For each one, GetTenantData counts documents per partition key in the
 * users container, the counts are summed per entity type and tenant, and one row is upserted for
 * each pair. A persona count row is then saved for every tenant whose entity row was stored.
 * Failures for one tenant or row are logged without stopping the others.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.Reports;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Utilities;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SubscriptionRequest = Zenlatro.Portal.Common.Entities.SubscriptionRequest;

namespace Zenlatro.Portal.AzureFunctions.Core;

public static class TenantDataProcessor
{
    /// <summary>
    /// These settings are read once, when the type is first used, and missing variables become
    /// empty strings.
    /// </summary>
    private static readonly string AzureConnectionString;
    private static readonly string EnvironmentName;
    private static readonly string DnsName;
    private static readonly TableManager _portalTable;
    private static readonly TableManager _tenantDataTable;
    /// <summary>
    /// The container whose partition keys GetTenantData groups and counts.
    /// </summary>
    private const string CosmosContainerName = "users";

    static TenantDataProcessor()
    {
        AzureConnectionString = Environment.GetEnvironmentVariable("AzureConnectionString") ?? string.Empty;
        EnvironmentName = Environment.GetEnvironmentVariable("EnvironmentName") ?? string.Empty;
        DnsName = Environment.GetEnvironmentVariable("DNSName") ?? string.Empty;
        // Environment configurations and app manager requests are both read from this table, while
        // results go to the TenantData table.
        _portalTable = new TableManager(AzureConnectionString, "Subscriptions");
        _tenantDataTable = new TableManager(AzureConnectionString, "TenantData");
    }

    /// <summary>
    /// Returns a task that the caller awaits, so the invocation lasts until processing ends; every
    /// failure is caught and logged here.
    /// </summary>
    public static async Task ProcessTenantData(ILogger log)
    {
        log.LogInformation("ProcessTenantData Started");
        try
        {
            // When a variable is missing, Split yields one empty entry, so the loop still runs
            // once with an empty DNS name.
            string[] dnsNameList = DnsName.Split(",");
            string[] environmentNameList = EnvironmentName.Split(",");
            foreach (string dnsName in dnsNameList)
            {
                // Get Environment from Portal
                var environments = _portalTable.RetrieveEntities<EnvironmentConfig>(
                        $"Type eq 'EC' and PartitionKey eq '{dnsName}' and IsPrimary eq true").
                        Where(e => !e.Disabled);

                foreach (var environment in environments)
                {
                    // Only environments named in EnvironmentName are processed; the match is
                    // case-sensitive.
                    if (environmentNameList.Contains(environment.Environment))
                    {
                        // Get App Manager Requests
                        var appManagerRequests = _portalTable.RetrieveEntities<SubscriptionRequest>(
                            $"(Type eq '{ProvisionRequestType.AppManager.ToString()}' and DnsName eq '{dnsName}' and Environment eq '{environment.Environment}')");

                        log.LogInformation($"Get configuration for {dnsName}-{environment.Environment}");

                        // The configuration is built for each DNS name and environment pair and
                        // supplies the Cosmos connection and storage settings used below.
                        var config = new ConfigGenerator(
                            useOldHost: true,
                            azureConnString: AzureConnectionString,
                            dbVersion: 6,
                            dnsName: dnsName,
                            environment: environment.Environment).Configuration;
                        // Processing needs the environment configuration, a Cosmos external
                        // connection and a storage connection string; if any is missing, the pair
                        // is skipped with a warning.
                        if (config?.EnvironmentConfiguration != null &&
                            config?.EnvironmentConfiguration?.StorageConfiguration?.ExternalConnection != null &&
                            !string.IsNullOrEmpty(config?.EnvironmentConfiguration?.StorageConfiguration?.AzureStorageConnectionString))
                        {
                            // An empty list comes back either when no documents exist or when the
                            // query failed, and both cases lead to the "No data retrieved"
                            // message.
                            var sourceData = await GetTenantData(
                                    config.EnvironmentConfiguration.StorageConfiguration.ExternalConnection,
                                    log);

                            // Prepare Persona Manager to get Persona Count
                            PersonaManager personaManager = new PersonaManager(config.EnvironmentConfiguration, log);

                            // Maintain a list of tenants with their company names for Persona Count saving
                            var tenantIdToCompanyMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                            // Save Entity Count
                            if (sourceData != null && sourceData.Count > 0)
                            {
                                // Aggregate counts by tenant + entity type
                                var entityCountMap = new Dictionary<(string EntityType, string TenantId), int>();
                                // Each item is one grouped query row holding PartitionKey and
                                // Total.
                                foreach (var item in sourceData)
                                {
                                    if (item == null)
                                        continue;

                                    item.TryGetValue("PartitionKey", out object partitionKeyObj);
                                    string partitionKey = partitionKeyObj?.ToString() ?? string.Empty;

                                    if (string.IsNullOrEmpty(partitionKey))
                                        continue;

                                    // A key with no dash, or one that starts with a dash, has no
                                    // entity type and is skipped.
                                    int dashIndex = partitionKey.IndexOf('-');
                                    if (dashIndex <= 0)
                                        continue;

                                    // Example: "U-abc-2" gives entity type "U" and tenant part
                                    // "abc-2".
                                    string entityType = partitionKey.Substring(0, dashIndex);
                                    string tenantIdPart = partitionKey.Substring(dashIndex + 1);

                                    // handle potential numeric suffix (strip it)
                                    var tenantIdClean = tenantIdPart;
                                    // A trailing numeric segment is removed, so "abc-2" becomes
                                    // "abc" and partition keys split across numbers add into one
                                    // tenant total, while "abc" keeps its value.
                                    var lastDash = tenantIdPart.LastIndexOf('-');
                                    if (lastDash > 0 && int.TryParse(tenantIdPart.Substring(lastDash + 1), out _))
                                    {
                                        tenantIdClean = tenantIdPart.Substring(0, lastDash);
                                    }

                                    if (string.IsNullOrEmpty(tenantIdClean))
                                        continue;

                                    // Totals may arrive as int, long, double or text depending on
                                    // deserialization; doubles are truncated and anything that
                                    // cannot be parsed counts as 0.
                                    int totalValue = 0;
                                    if (item.TryGetValue("Total", out object totalObj))
                                    {
                                        if (totalObj is int) totalValue = (int)totalObj;
                                        else if (totalObj is long) totalValue = (int)(long)totalObj;
                                        else if (totalObj is double) totalValue = (int)(double)totalObj;
                                        else if (!int.TryParse(totalObj?.ToString(), out totalValue)) totalValue = 0;
                                    }

                                    // aggregate the total count for this tenant + entity type
                                    if (!entityCountMap.ContainsKey((EntityType: entityType, TenantId: tenantIdClean)))
                                        entityCountMap[(EntityType: entityType, TenantId: tenantIdClean)] = 0;
                                    // The tuple key compares case-sensitively, so tenant IDs that
                                    // differ only in case are summed separately here.
                                    entityCountMap[(EntityType: entityType, TenantId: tenantIdClean)] += totalValue;
                                }
                                // Entity type "B" and tenant "0" are never saved.
                                foreach (var kvp in entityCountMap)
                                {
                                    if (!kvp.Key.EntityType.Equals("B", StringComparison.OrdinalIgnoreCase)
                                        && !kvp.Key.TenantId.Equals("0", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // The company comes from the first app manager request
                                        // with the same tenant ID, ignoring case, and is empty
                                        // when none matches.
                                        var requestForTenant = appManagerRequests.FirstOrDefault(
                                            a => string.Equals(a.TenantId, kvp.Key.TenantId, StringComparison.OrdinalIgnoreCase));

                                        var tenantData = new TenantData
                                        {
                                            TenantId = kvp.Key.TenantId,
                                            EntityType = kvp.Key.EntityType,
                                            DnsName = dnsName,
                                            Environment = environment.Environment,
                                            TotalData = kvp.Value,
                                            Company = requestForTenant?.Company ?? string.Empty
                                        };
                                        // Keys must be assigned before the upsert, since
                                        // InsertOrMergeEntity needs them to find any existing row
                                        // to merge into.
                                        tenantData.AssignPartitionKey();
                                        tenantData.AssignRowKey();

                                        try
                                        {
                                            // The tenant is added to the persona map only after
                                            // its save succeeds, so a failed save also skips that
                                            // tenant's persona count.
                                            _ = _tenantDataTable.InsertOrMergeEntity(tenantData);
                                            // The map ignores case, so the first company seen for
                                            // a tenant is kept.
                                            if (!tenantIdToCompanyMap.ContainsKey(tenantData.TenantId))
                                            {
                                                tenantIdToCompanyMap[tenantData.TenantId] = tenantData.Company ?? string.Empty;
                                            }
                                            log.LogInformation($"Saved TenantData: {tenantData.PartitionKey} - {tenantData.RowKey} - {tenantData.TotalData}");
                                        }
                                        catch (Exception ex)
                                        {
                                            log.LogError($"Failed to save TenantData for {tenantData.PartitionKey}: {ex.Message}");
                                        }
                                    }
                                }

                                // Save Persona Count only for tenants that are matched
                                foreach (var item in tenantIdToCompanyMap)
                                {
                                    // One persona count is saved per tenant, not per entity type.
                                    var tenantId = item.Key;
                                    var company = item.Value ?? string.Empty;
                                    try
                                    {
                                        // Personas are listed from the blob prefix that
                                        // PersonaManager builds for the tenant, and the number
                                        // found becomes TotalData of a row with entity type "P".
                                        var personaDetails = await personaManager.Storage.ListPersonas(tenantId, personaManager.GetBlobPrefix(tenantId, false));
                                        var personaData = new TenantData
                                        {
                                            TenantId = tenantId,
                                            EntityType = "P",
                                            DnsName = dnsName,
                                            Environment = environment.Environment,
                                            TotalData = personaDetails.Count(),
                                            Company = company
                                        };
                                        personaData.AssignPartitionKey();
                                        personaData.AssignRowKey();
                                        _ = _tenantDataTable.InsertOrMergeEntity(personaData);
                                        log.LogInformation($"Saved Persona Count for {tenantId}: {personaDetails.Count()}");
                                    }
                                    catch (Exception ex)
                                    {
                                        // Each tenant's persona save is isolated, so one failure
                                        // does not stop the rest.
                                        log.LogError($"Failed to save Persona Count for tenant {tenantId}: {ex.Message}");
                                    }
                                }
                            }
                            else
                            {
                                log.LogInformation($"No data retrieved for {dnsName}-{environment.Environment}");
                            }
                        }
                        else
                        {
                            log.LogWarning($"Configuration is missing or invalid for {dnsName}-{environment.Environment}. Skipping tenant data processing.");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An error outside the per-row handlers ends all remaining DNS names and environments,
            // yet the completion message below is still logged.
            log.LogError($"ProcessTenantData Failed: {ex.Message}");
        }
        log.LogInformation("ProcessTenantData Completed");
    }

    /// <summary>
    /// Runs the grouped count query, following continuation tokens until every page has been read,
    /// and returns all rows in one list.
    /// </summary>
    private static async Task<List<Dictionary<string, object>>> GetTenantData(ExternalConnection externalConnectionObj, ILogger log)
    {
        var result = new List<Dictionary<string, object>>();
        try
        {
            var cosmosDb = new CosmosManager(externalConnectionObj, CosmosContainerName);
            // Grouping by PartitionKey returns one row per key with its document count in Total.
            var stmt = "SELECT c.PartitionKey, Count(1) as Total FROM c GROUP BY c.PartitionKey";
            var count = 0;
            var continuationToken = string.Empty;
            do
            {
                // The starting empty token is sent as null so the first page is requested.
                var page = await cosmosDb.GetDataAsync(stmt, string.IsNullOrEmpty(continuationToken) ? null : continuationToken);
                if (page.Count > 0)
                {
                    count++;
                    log.LogInformation($"Retrieved Data Set : {count} ({page.Count})");
                    result.AddRange(page.Data);
                }
                continuationToken = page.ContinuationToken;
            } while (!string.IsNullOrEmpty(continuationToken));
        }
        catch (Exception ex)
        {
            log.LogError($"Cosmos DB Connection failed with Exception: {ex.GetType()} - {ex}");
            // Rows from pages read before the failure are discarded, so callers see either every
            // row or none.
            result.Clear();
        }
        return result;
    }
}
