/*
 * Keeps the paging position for the SharePoint people fetcher as an integer row offset in
 * AppManager.ApplicationState, so every instance reads and writes the same stored offset.
 */
using Zenlatro.Common.Interfaces;
using System.Collections.Generic;
using Zenlatro.Common;

namespace Zenlatro.Interchange.Services
{

    public class PeopleDirectoryUserFetcherSPBookmark
    {

        public int GetBookmark()
        {
            return AppManager.ApplicationState.Get<int>("adsyncbookmark");
        }

        /// <summary>
        /// Removes the offset key along with the two other sync keys named here.
        /// </summary>
        public void RemoveBookmark()
        {
            AppManager.ApplicationState.Remove("adsync");
            AppManager.ApplicationState.Remove("adsyncuser");
            AppManager.ApplicationState.Remove("adsyncbookmark");
        }

        public void SetBookmark(int bookmark)
        {
            AppManager.ApplicationState.Put<int>("adsyncbookmark", bookmark);
        }
    }

}
