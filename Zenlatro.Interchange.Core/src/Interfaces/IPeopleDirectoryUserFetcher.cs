/*
 * Initialize takes string key/value options, while FetchUsers takes no arguments and returns a
 * PeopleDirectoryFetchResult. Configuration therefore reaches the fetch only through Initialize.
 */
using Zenlatro.Interchange.Core.Entities.Connector;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IPeopleDirectoryUserFetcher
    {
        void Initialize(Dictionary<string, string> fetcherOptions);
        PeopleDirectoryFetchResult FetchUsers();
    }
}
