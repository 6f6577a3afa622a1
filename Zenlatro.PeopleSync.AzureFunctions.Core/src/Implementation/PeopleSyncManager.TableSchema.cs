/*
 * Builds a tenant's table schema. It fetches the field definitions of four stored entity kinds for
 * the request's tenant and turns each set into schema entries through
 * GenerateTableSchemaProperties, tagging each set with a table name.
 */
using Azure.Storage.Blobs;
using Zenlatro.Common;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public partial class PeopleSyncManager : IPeopleSyncManager
    {
        public async Task<List<TenantSchema>> GetTableSchema(QueueData request)
        {
            List<TenantSchema> tableSchema = new List<TenantSchema>();

            // With no storage set, nothing is fetched and the caller gets an empty list rather
            // than an error.
            if (_storage != null)
            {
                // Each fetch and conversion is awaited in turn, so the entries come out grouped in
                // the order users, groups, usergroups, persona.
                tableSchema.AddRange(await GenerateTableSchemaProperties(
                    await _storage.User.GetFields(request.TenantId),
                    "users")); // Users

                tableSchema.AddRange(await GenerateTableSchemaProperties(
                    await _storage.Group.GetFields(request.TenantId),
                    "groups")); // Groups

                tableSchema.AddRange(await GenerateTableSchemaProperties(
                    await _storage.UserGroup.GetFields(request.TenantId),
                    "usergroups")); // User Groups

                tableSchema.AddRange(await GenerateTableSchemaProperties(
                    await _storage.UserPersona.GetFields(request.TenantId),
                    "persona")); // User Persona
            }

            return tableSchema;
        }
    }
}
