/*
 * Runs a Cosmos DB export or import as a chain of queue messages, one step per message. Run loads
 * the stored request row by its id and branches on the row's status. Preparation builds a JSON map
 * from each container name to its pending work items, saves it, moves the status to the action
 * stage and re-enqueues the request. Each action message handles only the first item of the first
 * container, saves the progress, and re-enqueues until the map is empty; the status then becomes
 * Completed. Run sets the static table managers, and every later helper uses them.
 */
using Zenlatro.Portal.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.AzureFunctionEntities;
using Zenlatro.Portal.Common.Utilities;
using Azure.Identity;
using Azure.Search.Documents;
using Azure.Search.Documents.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Portal.Common;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Common.Entities;

namespace Zenlatro.Portal.AzureFunctions.Core;

public static class CosmosExportImport
{
    /// <summary>
    /// Settings are read once, when the class is first used. A missing value becomes empty text
    /// rather than failing here.
    /// </summary>
    private static readonly string AzureConnectionString = Environment.GetEnvironmentVariable("AzureConnectionString") ?? string.Empty;
    private static readonly string BackupStorageConnection = Environment.GetEnvironmentVariable("BackupStorageConnection") ?? string.Empty;
    private static readonly string QueueName= Environment.GetEnvironmentVariable("ExportImportQueueName") ?? string.Empty;
    /// <summary>
    /// Batch size and the import row limit default to 30 and 20 when unset. A non-numeric setting
    /// makes int.Parse throw during type initialization, so no message gets processed.
    /// </summary>
    private static readonly int ExportBatchSize = int.Parse(Environment.GetEnvironmentVariable("ExportBatchSize") ?? "30");
    private static readonly int ImportMaxRows = int.Parse(Environment.GetEnvironmentVariable("ImportMaxRows") ?? "20");


    /// <summary>
    /// Run reassigns both managers on every message. GetConnection and GetConfiguredContainers read
    /// them, so they depend on Run having set them first.
    /// </summary>
    private static TableManager _table , _config;

    public static void Run(string myQueueItem, ILogger log)
    {
        // The message only needs to carry the request id. Status and progress come from the stored
        // table row.
        var request = JsonConvert.DeserializeObject<ExportImportRequest>(myQueueItem);
        _table = new TableManager(AzureConnectionString, "ExportImportRequests");
        _config = new TableManager(AzureConnectionString, "Subscriptions");

        // Single quotes are doubled so the id stays inside the quoted literal of the table filter;
        // for example, ab'c becomes ab''c.
        var exportImportRequest = _table.RetrieveEntity<ExportImportRequest>($"RequestId eq '{request.RequestId?.Replace("'", "''")}'");

        // The scope attaches the queue name, tenant id and request id to every log entry written
        // during this step.
        using (log.BeginScope(new Dictionary<string, object> { { "QueueTrigger", QueueName }, { "TenantId", exportImportRequest.TenantId }, { "RequestId", exportImportRequest.RequestId } }))
        {
            switch (exportImportRequest.RequestStatus)
            {
                case (int)ExportImportRequest.ExportImportStatus.ExportImportPreparation:
                    ExportImportPreparation(exportImportRequest, log);
                    break;
                case (int)ExportImportRequest.ExportImportStatus.ExportImportAction:
                    ExportImportAction(exportImportRequest, log);
                    break;
                // Any other status, including Completed, is ignored and nothing is re-enqueued,
                // which ends the chain.
                default:
                    break;
            }
        }
    }

    private static void ExportImportPreparation(ExportImportRequest request, ILogger log)
    {
        log.LogInformation("Started Export Import preparation");
        var connectionString = GetConnection(request);
        log.LogInformation("Connection Details received");

        //Create Dictionary for Container list and file list
        var containerList = new Dictionary<string, List<string>>();

        // For export, each container gets a single work item, its Usage value, which is later
        // passed to ExportDataAsync as the file name.
        if (request.IsExportRequest)
        {
            foreach (var container in GetConfiguredContainers())
            {
                log.LogInformation("Generating container details for " + container.Value);
                // Dictionary.Add throws if two configured containers share the same Value, which
                // stops the preparation step.
                containerList.Add(container.Value, new List<string> { container.Usage });
            }
        }
        else
        {
            foreach (var container in GetConfiguredContainers())
            {
                log.LogInformation("Generating available file for " + container.Value);
                // For import, a manager is built per container to list the backup files for this
                // request. Each file becomes one work item.
                var exportImportManager = new ExportImportManager(request, connectionString, BackupStorageConnection, container.Value, ExportBatchSize, ImportMaxRows, log);
                containerList.Add(container.Value, exportImportManager.GetBackupFiles());
            }
            log.LogInformation("Generated list of available files for " + request.TenantId);
        }

        // The map is stored as JSON on the request row because each later step runs in a new
        // invocation and reads it back from the table.
        request.ContainerList = JsonConvert.SerializeObject(containerList);
        request.RequestStatus = (int)ExportImportRequest.ExportImportStatus.ExportImportAction;
        // The row is saved before enqueueing so that the next message finds the action status and
        // the map when Run re-reads the row.
        _table.InsertOrMergeEntity(request);

        Enqueue(request);

        log.LogInformation("Completed Export Import preparation");
    }

    private static void ExportImportAction(ExportImportRequest request, ILogger log)
    {
        var connectionString = GetConnection(request);

        //Create Dictionary for Container list and file list
        var containerList = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(request.ContainerList);

        log.LogInformation("Started Export Import Action");
        // An empty map means every container has been drained, so the else branch marks the
        // request Completed.
        if (containerList.Count > 0)
        {
            // Only the first entry the dictionary yields is handled per message. Finished
            // containers are removed below, so later messages move on to the next one.
            var containerItem = containerList.First();
            var exportImportManager = new ExportImportManager(request, connectionString, BackupStorageConnection, containerItem.Key, ExportBatchSize, ImportMaxRows, log);

            log.LogInformation("Processing Container - " + containerItem.Key);
            // The lookup always succeeds because the key was taken from this same dictionary. It
            // serves to hand back the mutable file list.
            if (containerList.TryGetValue(containerItem.Key, out var value))
            {
                var fileItems = value;

                if (fileItems.Count > 0)
                {
                    var fileName = fileItems.First();
                    ExportImportOutput? output = new ExportImportOutput();

                    // Stored progress from the previous step is passed back into ExportDataAsync.
                    // When none is stored, a fresh ExportImportOutput is used; import does not
                    // receive it.
                    if (!string.IsNullOrEmpty(request.ProcessedStatus))
                    {
                        output = JsonConvert.DeserializeObject<ExportImportOutput>(request.ProcessedStatus);
                    }

                    // .Result blocks until the async call finishes, since this method is
                    // synchronous. A null result removes the file below. A non-null result keeps
                    // the file at the head of the list, so the next message processes it again
                    // with this output.
                    var processedStatus = request.IsExportRequest ? exportImportManager.ExportDataAsync(fileName!, output).Result : exportImportManager.ImportDataAsync(fileName!).Result;
                    // A null result is stored as an empty output, so the next file starts from a
                    // blank state instead of an absent one.
                    request.ProcessedStatus = JsonConvert.SerializeObject(processedStatus ?? new ExportImportOutput());

                    if (processedStatus == null)
                    {
                        fileItems.Remove(fileName!);
                    }

                    containerList[containerItem.Key] = fileItems;
                }
                else
                {
                    // A container with no items left is dropped without processing anything. The
                    // re-enqueue below then moves on to the next container.
                    containerList.Remove(containerItem.Key);
                }

                request.ContainerList = JsonConvert.SerializeObject(containerList);
                request.RequestStatus = (int)ExportImportRequest.ExportImportStatus.ExportImportAction;
            }
        }
        else
        {
            request.ContainerList = null;
            request.RequestStatus = (int)ExportImportRequest.ExportImportStatus.Completed;
        }
        // The row is saved before any re-enqueue so the next message reads the updated map and
        // progress.
        _table.InsertOrMergeEntity(request);

        if (request.RequestStatus != (int)ExportImportRequest.ExportImportStatus.Completed)
        {
            Enqueue(request);
        }

        log.LogInformation("Completed Export Import Action");
    }

    private static void Enqueue(ExportImportRequest request, int visibilityDelay = 0)
    {
        // A new queue client is created on each call. Every caller here uses the default
        // visibility delay of 0.
        var queue = new QueueManager(AzureConnectionString, QueueName);
        queue.InsertEntity(request, visibilityDelay);
    }

    private static ExternalConnection GetConnection(ExportImportRequest request)
    {
        var dnsName = request.DnsName?.Replace("'", "''");
        var environmentName = Convert.ToString(request.Environment)?.Replace("'", "''");
        // The filter looks for an EC-type row in the DNS name's partition. For example, DNS name
        // alpha with environment Prod gives row key alpha-Prod.
        var environment = _config.RetrieveEntity<EnvironmentConfig>($"Type eq '{nameof(EnvironmentConfig.EnvironmentType.EC)}' and PartitionKey eq '{dnsName}' and RowKey eq '{dnsName}-{environmentName}'");
        // Without a matching config, an empty connection is returned and the step carries on with
        // it.
        if (environment == null)
        {
            return new ExternalConnection();
        }
        //Get KeyVaultValue and set it in the Requested Object
        var keyVaultContent = Portal.Common.KeyVault.GetSecret(request.IsExportRequest ? environment.KeyVault : environment.RestoreKeyVault);
        // Export reads the secret named by KeyVault and import the one named by RestoreKeyVault.
        // The secret is parsed as JSON, and its ExternalConnection property is deserialized; a
        // missing or blank property gives an empty connection.
        var keyVault = Newtonsoft.Json.Linq.JToken.Parse(keyVaultContent);
        var value = keyVault["ExternalConnection"];
        var connection = value?.ToString();
        return !string.IsNullOrEmpty(connection) ? JsonConvert.DeserializeObject<ExternalConnection>(connection) : new ExternalConnection();
    }

    /// <summary>
    /// Containers come from Subscriptions rows of type SOR keyed to CosmosDb, with disabled ones
    /// left out. ToList runs the query once, so callers iterate a fixed list.
    /// </summary>
    private static IEnumerable<SelectOption> GetConfiguredContainers() => _config.RetrieveEntities<SelectOption>($"Type eq '{nameof(SelectOption.OptionType.SOR)}' and Key eq '{Options.CosmosDb.ToString()}'").Where(e => e.Disabled == false).ToList();
}
