/*
 * Reads values from the appSettings section of the application's configuration file; a missing key
 * yields null.
 */
using System.Configuration;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Implementation
{
    public class NetAppSettingsConfigSection : IAppSettingsConfigSection
    {
        public string Get(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
