/*
 * Copies documents between one Cosmos DB container and blob storage. ExportDataAsync runs a query
 * page by page and writes each non-empty page as a numbered JSON file under a site, request-time
 * and container folder. It stops after three sets per call and returns the set count and
 * continuation token, so a later call can pass them back and resume. GetBackupFiles lists the
 * files of an earlier export, and ImportDataAsync upserts one of them into the container.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.AzureFunctionEntities;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zenlatro.Portal.AzureFunctions.Core.Implementation;

public class ExportImportManager
{
    private readonly CosmosManager _cosmos;
    private readonly string _containerName;
    private readonly int _exportBatchSize;
    private readonly int _importMaxRows;
    private readonly ILogger _log;
    private readonly ExportImportRequest _request;
    private readonly BlobManager _storage;

    public ExportImportManager(ExportImportRequest request, ExternalConnection cosmos, string storage, string container, int exportBatchSize, int importMaxRows, ILogger log)
    {
        _cosmos = new CosmosManager(cosmos, container);
        _storage = new BlobManager(storage, "backup", false);
        _containerName = container;
        _request = request;
        _exportBatchSize = exportBatchSize;
        _importMaxRows = importMaxRows;
        _log = log;
    }

    public async Task<ExportImportOutput> ExportDataAsync(string filter, ExportImportOutput processStatus)
    {
        _log.LogInformation("Started to get Documents");
        var stmt = "SELECT * FROM c";
        // The filter is a format string whose {0} receives the tenant ID, and it is only appended
        // when both it and the tenant are set; otherwise the whole container is selected.
        if (!string.IsNullOrEmpty(_request.TenantId) && !string.IsNullOrEmpty(filter))
        {
            // Backslashes are escaped first so the backslashes added for quotes are not doubled
            // again; for example a'b becomes a\'b before it is placed in the query.
            var safeTenantId = _request.TenantId.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
            stmt += $" {string.Format(filter, safeTenantId)}";
        }

        // Caps the number of sets written per call, which keeps each invocation short.
        var pageCount = 3;
        var count = processStatus.SetCount;
        // An empty token from the caller means start from the first page, so it is turned into
        // null.
        string continuationToken = string.IsNullOrEmpty(processStatus.ContinousToken) ? null : processStatus.ContinousToken;
        var tasks = new Queue<Task>();
        // Example: with SetCount 4 on entry, non-empty pages become sets 5, 6 and 7, and after 7
        // the test 7 - 4 < 3 fails, so the loop ends even if a token remains. Empty pages move the
        // token on without counting toward the cap.
        do
        {
            var cosmosResult = await _cosmos.GetDataAsync(stmt, continuationToken, _exportBatchSize);
            if (cosmosResult.Count > 0)
            {
                count++;
                _log.LogInformation($"Backing up Set : {count} ({cosmosResult.Count})");
                // Uploads are queued rather than awaited so the next page can be read while
                // earlier sets are still being written.
                tasks.Enqueue(_storage.WriteFileAsync($"{_request.SiteName}/{_request.RaisedOn:yyyyMMddhhmmss}/{_containerName}/{count}", JsonConvert.SerializeObject(cosmosResult.Data)));
            }
            continuationToken = cosmosResult.ContinuationToken;
            _log.LogInformation($"Total Request Charge : {cosmosResult.RequestCharge}");
        }
        while (!string.IsNullOrEmpty(continuationToken) && ((count - processStatus.SetCount) < pageCount));
        // Every queued upload must finish before the token is returned, or a resumed run could
        // skip sets that were never stored.
        await Task.WhenAll(tasks);
        _log.LogInformation($"Continuation Token : {continuationToken}");
        _log.LogInformation("Completed Getting Documents");
        // Null signals that the export is finished; otherwise the returned object is the
        // processStatus for the next call.
        return string.IsNullOrEmpty(continuationToken) ? null : new ExportImportOutput
        {
            SetCount = count,
            ContinousToken = continuationToken
        };
    }

    public List<string> GetBackupFiles()
    {
        // Uses ReferenceRequestRaisedOn rather than RaisedOn, so it lists the folder written by
        // the earlier export being restored, and returns only the file keys.
        return _storage.GetFileListAsync($"{_request.SiteName}/{_request.ReferenceRequestRaisedOn:yyyyMMddhhmmss}/{_containerName}/").Result.
            Select(f => f.Key).ToList();
    }

    public async Task<ExportImportOutput> ImportDataAsync(string filepath)
    {
        _log.LogInformation($"Importing File Started : {filepath}");
        // The file content is upserted in chunks bounded by the configured maximum row count.
        await _cosmos.UpsertDataAsync(_storage.GetContent(filepath), _importMaxRows);
        _log.LogInformation($"Importing File Completed : {filepath}");
        // The result is always null.
        return null;
    }
}
