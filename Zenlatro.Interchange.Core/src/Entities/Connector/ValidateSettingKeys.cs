/*
 * Names of the configuration sections that can be checked, such as directory, cache, token,
 * storage, search and form settings, numbered from zero in declaration order.
 */
namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public enum ValidateSettingKeys
    {
        ADSetting,
        WidgetCacheSettings,
        PageCacheSettings,
        TokenSetting,
        ParameterSetting,
        FormSetting,
        ConfigSetting,
        CacheStorageSetting,
        AzureStorageConnection,
        DigispaceSetting,
        AzureSearchSettings,
        ContentDistributionSetting,
        PeopleSyncSetting,
        FormProcessingSetting,
        FormOAuthToken
    }
}
