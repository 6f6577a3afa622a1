/*
 * Carries the database name, tenants container name and settings entity type as one immutable
 * value.
 */
using Azure;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using Microsoft.Extensions.Configuration;

namespace Zenlatro.Ai.Common.Configuration
{
    public record CosmosDb(
    string DatabaseName,
    string TenantsContainerName,
    string SettingsEntityType
    );
}
