/*
 * A key and container plus the list of blob records to process.
 */
namespace Zenlatro.Portal.Common.Entities;
public class ProcessRequest
{
    public string? Key { get; set; }
    public string? Container { get; set; }
    public List<BlobInfo>? Records { get; set; }
}
