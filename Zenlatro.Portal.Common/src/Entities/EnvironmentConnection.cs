/*
 * Groups the connection strings, settings container, tenants directory, key vault names and
 * container settings of one environment; every property starts null.
 */
using Zenlatro.Common.Entities;
namespace Zenlatro.Portal.Common.Entities;

public class EnvironmentConnection
{
    public ExternalConnection ExternalConnection { get; set; }
    public string RemoteStorageConnection { get; set; }
    public string AiStorageConnection { get; set; }
    public string AksStorageConnection { get; set; }
    public string ContainerName { get; set; }
    public string TenantsDirectoryName { get; set; }
    public string KeyVault { get; set; }
    public string HeadlessKeyVault { get; set; }
    public ByocContainerConfig ByocContainerConfig { get; set; }
}
