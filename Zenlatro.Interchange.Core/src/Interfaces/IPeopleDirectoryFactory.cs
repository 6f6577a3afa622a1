/*
 * Groups a user fetcher, a user processor and a storage handler for the people directory behind
 * three read-only properties.
 */
namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IPeopleDirectoryFactory
    {
        IPeopleDirectoryUserFetcher PeopleFetcher { get; }
        IPeopleDirectoryUserProcessor PeopleProcessor { get; }
        IPeopleDirectoryUserStorageHandler PeopleStorageHandler { get; }
    }
}
