/*
 * Groups a people-directory user fetcher, processor and storage handler, each received through its
 * constructor and exposed read-only, so they can be injected together as one
 * IPeopleDirectoryFactory.
 */
using Zenlatro.Interchange.Core.Interfaces;

namespace Zenlatro.Interchange.Core.Factory
{
    public class PeopleDirectoryFactory : IPeopleDirectoryFactory
    {
        public PeopleDirectoryFactory(IPeopleDirectoryUserFetcher fetcher, IPeopleDirectoryUserProcessor processor, IPeopleDirectoryUserStorageHandler storageHandler)
        {
            PeopleFetcher = fetcher;
            PeopleProcessor = processor;
            PeopleStorageHandler = storageHandler;
        }

        public IPeopleDirectoryUserFetcher PeopleFetcher { get; }
        public IPeopleDirectoryUserStorageHandler PeopleStorageHandler { get; }
        public IPeopleDirectoryUserProcessor PeopleProcessor { get; }
    }
}
