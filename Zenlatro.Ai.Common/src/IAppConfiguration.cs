/*
 * Contract for fetching a named configuration section by its path.
 */
using Microsoft.Extensions.Configuration;

namespace Zenlatro.Ai.Common;

public interface IAppConfiguration
{
    IConfigurationSection GetSection(string section);
}
