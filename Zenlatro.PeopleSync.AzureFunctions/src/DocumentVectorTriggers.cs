/*
 * Provides the Azure Functions entry points for the AI-asset document pipeline on Durable
 * Functions. A queue trigger starts one orchestration per message, and the orchestrator picks a
 * sequence of activities from the message's operation. Each activity is a thin wrapper over a
 * DocumentVectorProcessor method, with a logger named after the function. Data travels as the raw
 * queue text into the first activity, then as the DocumentVectorProcessInput it returns, which the
 * later activities take. The orchestrator and each activity are registered under nameof their
 * method, so the names passed to CallActivityAsync stay in step with the functions.
 */
using System.Threading.Tasks;
using Microsoft.Azure.Functions.Worker;
using Microsoft.DurableTask;
using Microsoft.DurableTask.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Zenlatro.PeopleSync.AzureFunctions.Core;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;

namespace Zenlatro.PeopleSync.AzureFunctions
{
    /// <summary>
    /// AI asset documents: each queued document starts one orchestration whose steps are the
    /// DocumentVectorProcessor methods, so a failed step is retried without redoing the earlier ones.
    /// </summary>
    public static class DocumentVectorTriggers
    {
        [Function("DocumentVectorQueueTrigger")]
        public static async Task Run([QueueTrigger("%AiAssetsQueueName%", Connection = "AzureConnectionString")] string myQueueItem, [DurableClient] DurableTaskClient client, FunctionContext context)
        {
            // The queue text is passed on unchanged as the orchestration input; the Durable Task
            // framework picks the instance id.
            var instanceId = await client.ScheduleNewOrchestrationInstanceAsync(nameof(DocumentVectorOrchestrator), myQueueItem);
            context.GetLogger("DocumentVectorQueueTrigger").LogInformation($"DocumentVectorOrchestrator started: {instanceId}");
        }

        /// <summary>
        /// An upsert is chunked then merged (blob or text) and marked done; the other operations are
        /// checked first (the account and container of a blob), then soft-delete, delete or reset.
        /// </summary>
        [Function(nameof(DocumentVectorOrchestrator))]
        public static async Task DocumentVectorOrchestrator([OrchestrationTrigger] TaskOrchestrationContext context)
        {
            var message = context.GetInput<string>();
            // Only the Operation is read here. The orchestrator code is replayed, so it does no
            // I/O of its own and leaves the work to activities.
            if (JsonConvert.DeserializeObject<DocumentQueueData>(message).Operation == DocumentQueueType.Upsert)
            {
                var chunked = await context.CallActivityAsync<DocumentVectorProcessInput>(nameof(GetEmbeddingChunk), message);
                // A document found invalid, or one that yields no chunks, ends the orchestration
                // with no merge and no status update.
                if (!chunked.IsValidDocument || chunked.Chunks == null || chunked.Chunks.Count == 0)
                {
                    return;
                }
                // An empty BlobAbsolutePath means text content, which goes to MergeTextVector;
                // otherwise the document goes to MergeBlobDocumentVector.
                await context.CallActivityAsync(string.IsNullOrEmpty(chunked.BlobAbsolutePath) ? nameof(MergeTextVector) : nameof(MergeBlobDocumentVector), chunked);
                // Runs only after the merge activity has completed, since each await waits for its
                // activity.
                await context.CallActivityAsync(nameof(UpdateDocumentProcessStatus), chunked);
                return;
            }

            // Every other operation goes through ValidateQueueMessage first. The switch below uses
            // the Operation that ValidateQueueMessage returns, not the one parsed above.
            var input = await context.CallActivityAsync<DocumentVectorProcessInput>(nameof(ValidateQueueMessage), message);
            // An operation with no case here ends the orchestration with nothing done.
            switch (input.Operation)
            {
                case DocumentQueueType.MarkSoftDelete:
                    await context.CallActivityAsync(nameof(MarkDocumentAsSoftDeleted), input);
                    break;
                case DocumentQueueType.Delete:
                // Delete and MarkDeleted run the same activity.
                case DocumentQueueType.MarkDeleted:
                    await context.CallActivityAsync(nameof(MarkDocumentAsDeleted), input);
                    break;
                case DocumentQueueType.DeleteAll:
                    // Every blob document is soft-deleted before the hard delete; the awaits keep
                    // that order.
                    await context.CallActivityAsync(nameof(MarkAllBlobDocumentAsSoftDeleted), input);
                    await context.CallActivityAsync(nameof(MarkAllBlobDocumentAsDeleted), input);
                    break;
                case DocumentQueueType.Reset:
                    // Reset also soft-deletes everything first, then resets the tenant's
                    // documents.
                    await context.CallActivityAsync(nameof(MarkAllBlobDocumentAsSoftDeleted), input);
                    await context.CallActivityAsync(nameof(ResetTenantDocument), input);
                    break;
            }
        }

        /// <summary>
        /// Takes the raw queue text rather than a parsed object. The input it returns is what the
        /// upsert path passes to every later activity.
        /// </summary>
        [Function(nameof(GetEmbeddingChunk))]
        public static Task<DocumentVectorProcessInput> GetEmbeddingChunk([ActivityTrigger] string myQueueItem, FunctionContext context)
            => DocumentVectorProcessor.GetEmbeddingChunk(myQueueItem, context.GetLogger(nameof(GetEmbeddingChunk)));

        /// <summary>
        /// Builds the input for the non-upsert operations from the same raw queue text.
        /// </summary>
        [Function(nameof(ValidateQueueMessage))]
        public static Task<DocumentVectorProcessInput> ValidateQueueMessage([ActivityTrigger] string myQueueItem, FunctionContext context)
            => DocumentVectorProcessor.ValidateQueueMessage(myQueueItem, context.GetLogger(nameof(ValidateQueueMessage)));

        [Function(nameof(MergeBlobDocumentVector))]
        public static Task MergeBlobDocumentVector([ActivityTrigger] DocumentVectorProcessInput input, FunctionContext context)
            => DocumentVectorProcessor.MergeBlobDocumentVector(input, context.GetLogger(nameof(MergeBlobDocumentVector)));

        [Function(nameof(MergeTextVector))]
        public static Task MergeTextVector([ActivityTrigger] DocumentVectorProcessInput input, FunctionContext context)
            => DocumentVectorProcessor.MergeTextVector(input, context.GetLogger(nameof(MergeTextVector)));

        [Function(nameof(UpdateDocumentProcessStatus))]
        public static Task UpdateDocumentProcessStatus([ActivityTrigger] DocumentVectorProcessInput input, FunctionContext context)
            => DocumentVectorProcessor.UpdateDocumentProcessStatus(input, context.GetLogger(nameof(UpdateDocumentProcessStatus)));

        [Function(nameof(MarkDocumentAsSoftDeleted))]
        public static Task MarkDocumentAsSoftDeleted([ActivityTrigger] DocumentVectorProcessInput input, FunctionContext context)
            => DocumentVectorProcessor.MarkDocumentAsSoftDeleted(input, context.GetLogger(nameof(MarkDocumentAsSoftDeleted)));

        [Function(nameof(MarkDocumentAsDeleted))]
        public static Task MarkDocumentAsDeleted([ActivityTrigger] DocumentVectorProcessInput input, FunctionContext context)
            => DocumentVectorProcessor.MarkDocumentAsDeleted(input, context.GetLogger(nameof(MarkDocumentAsDeleted)));

        [Function(nameof(MarkAllBlobDocumentAsSoftDeleted))]
        public static Task MarkAllBlobDocumentAsSoftDeleted([ActivityTrigger] DocumentVectorProcessInput input, FunctionContext context)
            => DocumentVectorProcessor.MarkAllBlobDocumentAsSoftDeleted(input, context.GetLogger(nameof(MarkAllBlobDocumentAsSoftDeleted)));

        [Function(nameof(MarkAllBlobDocumentAsDeleted))]
        public static Task MarkAllBlobDocumentAsDeleted([ActivityTrigger] DocumentVectorProcessInput input, FunctionContext context)
            => DocumentVectorProcessor.MarkAllBlobDocumentAsDeleted(input, context.GetLogger(nameof(MarkAllBlobDocumentAsDeleted)));

        [Function(nameof(ResetTenantDocument))]
        public static Task ResetTenantDocument([ActivityTrigger] DocumentVectorProcessInput input, FunctionContext context)
            => DocumentVectorProcessor.ResetTenantDocument(input, context.GetLogger(nameof(ResetTenantDocument)));
    }
}
