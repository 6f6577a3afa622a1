/*
 * Gets the OAuth and SAML2 config for the current tenant file name, returning clones of the
 * objects held in AppManager.Caching. On a cache miss, GetConfig uses AppSettings.GetTenantConfig
 * or else builds a default config. It fills RedirectUri from the request host when it is forced or
 * empty, validates the result, and caches it only when createIfNotExists is true. GetSamlConfig
 * reads a ".saml2.json" file, writing a default one when the file is empty and creation is
 * allowed.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Utilities;

namespace Zenlatro.Interchange.Services.OAuth2
{
    public static class TenantProvider
    {
        public static TenantAuthConfig GetConfig(bool createIfNotExists = true)
        {
            var tenantFileName = AppSettings.GetTenantFileName();
            var key = AppSettings.OAuth.GetTenantConfigCacheKey(tenantFileName);
            var config = AppManager.Caching.Get<TenantAuthConfig>(key, false);

            if (config != null)
            {
                return config.Clone() as TenantAuthConfig;
            }

            var tenantFilePath = CommonUtility.CombinePathWithTempUploadPath(tenantFileName + ".json");

            //Test if we can provide a default dynamic tenant
            config = AppSettings.GetTenantConfig(createIfNotExists: false);

            string text;
            if (config == null)
            {
                // When the tenant file name starts with the request domain and creation is
                // allowed, the method returns null instead of creating a default config.
                if (tenantFileName.StartsWith(AppManager.HttpUtility.Domain) && createIfNotExists) return null;
                config = new TenantAuthConfig();
                AppSettings.Validate(config);
                text = Serializer.JsonSerialize<TenantAuthConfig>(config);
                if (createIfNotExists)
                {
                    AppManager.FileService.WriteAllText(text, tenantFilePath);
                }
            }
            else
            {
                text = Serializer.JsonSerialize<TenantAuthConfig>(config);
            }

            //Override the default if configured on web.config forcing to use the host name
            if (AppSettings.UseHostAsSpRedirectUri || string.IsNullOrEmpty(config.RedirectUri))
            {
                // The redirect URI becomes the host returned by CommonUtility.GetSafeHostUri
                // followed by "/oauth2/acs".
                config.RedirectUri = CommonUtility.GetSafeHostUri(AppManager.HttpUtility.Url) + "/oauth2/acs";
            }

            AppSettings.Validate(config);

            // text is the serialization taken before the redirect override, so this check sees the
            // config as it was loaded or created. The file is rewritten from the updated config.
            if (text.Contains("SharePointTokenId"))
            {
                AppManager.FileService.WriteAllText(Serializer.JsonSerialize<TenantAuthConfig>(config), tenantFilePath);
            }

            if (createIfNotExists) AppManager.Caching.Add(key, config, false);
            return config.Clone() as TenantAuthConfig;
        }

        public static Saml2Config GetSamlConfig(bool createIfNotExists = true)
        {
            var tenantFileName = AppSettings.GetTenantFileName();
            var key = "zenlatro:Saml2:Config:" + tenantFileName;
            var config = AppManager.Caching.Get<Saml2Config>(key, false);

            if (config != null)
            {
                return config.Clone() as Saml2Config;
            }

            var tenantFilePath = CommonUtility.CombinePathWithTempUploadPath(tenantFileName + ".saml2.json");
            var jsonConfig = AppManager.FileService.ReadAllText(tenantFilePath);


            if (string.IsNullOrEmpty(jsonConfig))
            {
                config = new Saml2Config();
                jsonConfig = Serializer.JsonSerialize<Saml2Config>(config);
                if (createIfNotExists)
                {
                    AppManager.FileService.WriteAllText(jsonConfig, tenantFilePath);
                }
            }

            config = Serializer.JsonDeserialize<Saml2Config>(jsonConfig);

            // Unlike GetConfig, the result is cached even when createIfNotExists is false. The
            // null-conditional Clone covers a deserializer that returns null.
            AppManager.Caching.Add(key, config, false);
            return config?.Clone() as Saml2Config;
        }
    }
}
