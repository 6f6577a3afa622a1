/*
 * Declares storage for fetched people-directory data: a fetch result is written in and read back,
 * with Read accepting an optional XmlDocument that defaults to null. The store's cache info and
 * file existence can be queried, the store deleted, and deleted workspace bookmarks listed and
 * set.
 */
using System.Collections.Generic;
using System.Xml;
using Zenlatro.Interchange.Core.Entities.Connector;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IPeopleDirectoryUserStorageHandler
    {
        PeopleDirectoryStorageWriteResult Write(PeopleDirectoryFetchResult users);

        PeopleCacheInfo GetCachedInfo();
        PeopleDirectoryReadResult Read(XmlDocument aadxmlDocument = null);
        void Delete();
        bool DoesStorageFileExist();

        List<string> GetDeletedWorkspaceBookmarks();
        bool SetDeleteWorkspaceBookmark(string workspaceId);
    }
}
