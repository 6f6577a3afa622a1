/*
 * Purge request: the paths to purge and the domain they belong to.
 */
namespace Zenlatro.Portal.Common.Entities.AzureFunctionEntities;

public class PurgeContent
{
    public string[] PathsToPurge { get; set; }

    public string RequestedDomain { get; set; }
}
