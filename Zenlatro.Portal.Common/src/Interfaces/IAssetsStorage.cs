/*
 * Async store of documents as string-keyed dictionaries: batch merge, matching by column or query,
 * paging with continuation tokens, delete and upsert.
 */
using Azure.Data.Tables;

namespace Zenlatro.Portal.Common.Interfaces;

public interface IAssetsStorage
{
    Task MergeDocumentBatchDataAsync(List<Dictionary<string, object>> contents, object table = null, string processingUnit = "aiassets");

    Task<List<Dictionary<string, object>>> GetMatchedDocuments(string columnName, string value);

    Task<List<Dictionary<string, object>>> GetMatchedDocuments(string query);
    Task<List<string>> DeleteDocumentData(string key, object value, string type = null);
    /// <summary>
    /// The token comes first here but second in the query overload below; each overload returns the
    /// page and the next token.
    /// </summary>
    Task<(List<Dictionary<string, object>> entityResult, string continuationToken)> GetMatchedDocumentsWithContinuationToken(string continuationToken,string columnName, string value);
    Task<(List<Dictionary<string, object>> entityResult, string continuationToken)> GetMatchedDocumentsWithContinuationToken(string query, string continuationToken);
    Task<Dictionary<string, object>> GetMatchedDocument(string query,bool includeEntityType=false);
    Task UpsertDataAsync(Dictionary<string, object> content);
}
