/*
 * Groups five Storage instances, one each for users, groups, nested groups, user-group links and
 * personas. The constructor builds all of them at once.
 */
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.Cosmos;
using Zenlatro.PeopleSync.Core.Interfaces;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Microsoft.Extensions.Logging;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public class StorageManager
    {
        public Storage Group ;
        public Storage NestedGroup;
        public Storage User;
        public Storage UserGroup;
        public Storage UserPersona;

        public StorageManager(EnvironmentConfiguration config, TenantConfig tenant, FetchPropertyList fetchPropertyList, ILogger log)
        {
            // Every instance shares the config, tenant, property list and logger. Each one takes
            // its own table name and identity from config.StorageConfiguration.
            User = new Storage(config, tenant, fetchPropertyList, config.StorageConfiguration.TableName.Users, config.StorageConfiguration.TableIdentity.Users, log);
            Group = new Storage(config, tenant, fetchPropertyList, config.StorageConfiguration.TableName.Groups, config.StorageConfiguration.TableIdentity.Groups, log);
            NestedGroup = new Storage(config, tenant, fetchPropertyList, config.StorageConfiguration.TableName.NestedGroups, config.StorageConfiguration.TableIdentity.NestedGroups, log);
            UserGroup = new Storage(config, tenant, fetchPropertyList, config.StorageConfiguration.TableName.UserGroups, config.StorageConfiguration.TableIdentity.UserGroups, log);
            UserPersona = new Storage(config, tenant, fetchPropertyList, config.StorageConfiguration.TableName.Persona, config.StorageConfiguration.TableIdentity.Persona, log);
        }
    }
}
