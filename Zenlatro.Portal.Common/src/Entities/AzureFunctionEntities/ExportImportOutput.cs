/*
 * Paging result: a continuation token for the next call and a set count.
 */
namespace Zenlatro.Portal.Common.Entities.AzureFunctionEntities;

public class ExportImportOutput
{
    public string ContinousToken { get; set; }

    public int SetCount { get; set; }
}
