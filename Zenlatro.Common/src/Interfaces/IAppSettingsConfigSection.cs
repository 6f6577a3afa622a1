/*
 * Looks up a configuration setting value by key as a string.
 */
namespace Zenlatro.Common.Interfaces
{
    public interface IAppSettingsConfigSection
    {
        string Get(string key);
    }
}
