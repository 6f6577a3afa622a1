/*
 * Execute takes and returns a PeopleDirectoryFetchResult, the same type the fetcher returns, so a
 * fetch result can be passed straight in. Initialize takes string options under the parameter name
 * fetcherOptions.
 */
using Zenlatro.Interchange.Core.Entities.Connector;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IPeopleDirectoryUserProcessor
    {
        void Initialize(Dictionary<string, string> fetcherOptions);
        PeopleDirectoryFetchResult Execute(PeopleDirectoryFetchResult fetchedUsers);
    }
}
