using static Zenlatro.Logging.TraceEvents;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using System;

namespace Zenlatro.SiteDeployer.Services
{
    public class SharepointUserSearchService : SPWrapperBase
    {

        public string AssetDirectory { get; set; }

        public int GetUserCount()
        {
            try
            {
                using (var clientContext = GetConsoleClientContext())
                {
                    KeywordQuery keywordQuery = new KeywordQuery(clientContext)
                    {
                        QueryText = "*",
                        RowsPerPage = 100,
                        RowLimit = 100,
                        StartRow = 0,
                        SourceId = new Guid("B09A7990-05EA-4AF9-81EF-EDFAB16C4E31")//User Search
                    };

                    SearchExecutor searchExecutor = new SearchExecutor(clientContext);
                    ClientResult<ResultTableCollection> results = searchExecutor.ExecuteQuery(keywordQuery);
                    clientContext.ExecuteQuery(string.Empty);

                    Console.WriteLine($"SharepointUserSearchService=>GetUserCount() {results.Value[0].TotalRows}");
                    return results.Value[0].TotalRows;
                }

            }
            catch (Exception e)
            {
                Console.WriteLine($"ERROR SharepointUserSearchService=>GetUserCount() " + e.Message);
            }

            return 0;
        }
    }
}
