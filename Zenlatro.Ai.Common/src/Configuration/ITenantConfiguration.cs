/*
 * Gives implementers a single IConfiguration property from which consumers read settings.
 */
using Microsoft.Extensions.Configuration;

namespace Zenlatro.Ai.Common.Configuration;

public interface ITenantConfiguration
{
    public IConfiguration Configuration { get; }
}
