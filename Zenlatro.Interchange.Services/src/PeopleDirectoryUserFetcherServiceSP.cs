/*
 * Pulls people from SharePoint one page of up to 100 search rows per FetchUsers call, resuming
 * from a row offset kept by PeopleDirectoryUserFetcherSPBookmark. FetchUsers resolves the user
 * service, opens a client context and passes it to GetUserList. GetUserList runs a keyword search
 * and then loads each account's profile through GetUserProfile, which fills in missing standard
 * field names from SharePoint-style names before building a PeopleDirectoryUser. Callers repeat
 * FetchUsers until the result reports IsComplete. The offset advances only after a page is fully
 * processed, and a run starting at offset 0 first clears the storage handler.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using Microsoft.SharePoint.Client.UserProfiles;
using Zenlatro.Logging;
using System.Xml;
using System.Linq;
using Zenlatro.Common;

namespace Zenlatro.Interchange.Services
{
    [Interchange.Core.Entities.Connector.PeopleFetcherName(Name = "SharePoint Profiles")]
    [Interchange.Core.Entities.Connector.SPProfilePeopleFetcherOptions]
    public class PeopleDirectoryUserFetcherServiceSP : IPeopleDirectoryUserFetcher
    {
        /// <summary>
        /// Row offset into the search results, held in shared application state rather than in this
        /// object.
        /// </summary>
        PeopleDirectoryUserFetcherSPBookmark _bookmark;
        IPeopleDirectoryUserStorageHandler _storage;
        private IConnectorService _connectorServiceInstance;
        IUserService _iSvc;
        private Dictionary<string, string> _options;
        UserService _svc;

        public PeopleDirectoryUserFetcherServiceSP(IConnectorService connectorService, IPeopleDirectoryUserStorageHandler storageHandler)
        {
            this._connectorServiceInstance = connectorService;
            this._storage = storageHandler;
            this._bookmark = new PeopleDirectoryUserFetcherSPBookmark();

        }

        /// <summary>
        /// Returns one page of users. The result starts out as an error with IsComplete false, so
        /// an exception from resolving the service, opening the context or fetching leaves it that
        /// way with the exception text as the message. The bookmark is written only at the end of
        /// GetUserList, so a failed page is retried from the same offset on the next call.
        /// </summary>
        public PeopleDirectoryFetchResult FetchUsers()
        {
            PeopleDirectoryFetchResult userFetchResult = new PeopleDirectoryFetchResult { IsComplete = false, IsError = true, Message = "Unknown Error" };
            try
            {
                TraceEvents.Log.Info("\nRetrieving Users");
                InitSvc();
                // The context is disposed once GetUserList returns, and nothing built from it is
                // used after that.
                using (ClientContext ctx = _svc.GetClientContext())
                {
                    userFetchResult = GetUserList(ctx);
                }
            }
            catch (Exception ex)
            {
                userFetchResult.IsError = true;
                userFetchResult.Message = "\nError getting Users. " + ex.Message + " " + ex.InnerException?.Message;
                TraceEvents.Log.Error(userFetchResult.Message);
            }

            return userFetchResult;
        }

        public void Initialize(Dictionary<string, string> fetcherOptions)
        {
            this._options = fetcherOptions;
        }


        /// <summary>
        /// Fetches the page at the stored offset, loads each account's profile, and then advances
        /// or clears the bookmark, setting IsComplete when no rows remain.
        /// </summary>
        private PeopleDirectoryFetchResult GetUserList(ClientContext ctx)
        {
            TraceEvents.Log.Debug("GetUserList => Start");
            int currentIndex = _bookmark.GetBookmark();
            TraceEvents.Log.Debug($"GetUserList => currentIndex {currentIndex}");

            // An offset of 0 marks the start of a new run, so previously stored users are deleted
            // before the first page comes in.
            if (currentIndex == 0)
            {
                _storage.Delete();
                TraceEvents.Log.Debug("GetUserList => Deleting Old Cache Entries");
            }

            List<string> acctNameStore = new List<string>();

            //Setup some search parameters                       
            KeywordQuery keywordQuery = new KeywordQuery(ctx)
            {
                QueryText = "*",
                RowsPerPage = 100,
                RowLimit = 100,
                StartRow = currentIndex,
                SourceId = new Guid("B09A7990-05EA-4AF9-81EF-EDFAB16C4E31")
            };

            //Create the search query
            SearchExecutor searchExecutor = new SearchExecutor(ctx);

            // StartRow is the bookmark and RowLimit is 100, so each call covers at most 100 rows.
            // The query is only queued here.
            ClientResult<ResultTableCollection> results = searchExecutor.ExecuteQuery(keywordQuery);

            // Sends the queued search. results.Value is read only after this round trip.
            ClientContextExtensions.ExecuteQuery(ctx, "PeopleDirectoryUserFetcherServiceSP.GetUserList");

            // Only the first result table is read, and its rows supply the AccountName values used
            // below.
            ResultTable table = results.Value[0];

            // The run is done when the page is empty or the rows seen so far reach the reported
            // total. Example: offset 200 with 100 rows and a total of 350 gives 350 > 300, so the
            // run is not complete and the next offset is 300. A following page of 50 rows gives
            // 350 > 350, which is false, so the run is complete.
            var isComplete = table.RowCount == 0 || !(table.TotalRowsIncludingDuplicates > currentIndex + table.RowCount);

            TraceEvents.Log.Debug($"GetUserList => TotalRowsIncludingDuplicates {table.TotalRowsIncludingDuplicates}");
            TraceEvents.Log.Debug($"GetUserList => RowCount {table.RowCount}");
            TraceEvents.Log.Debug($"GetUserList => IsComplete {isComplete}");

            //Output the results            

            foreach (IDictionary<string, dynamic> row in table.ResultRows)
            {
                string acctName = row["AccountName"].ToString();
                acctNameStore.Add(acctName);
            }

            TraceEvents.Log.Debug("GetUserList => Get User Profile Details - Start");
            var users = new List<PeopleDirectoryUser>();

            foreach (string name in acctNameStore)
            {

                // Each account costs one profile round trip, so a full page adds up to 100
                // requests. A failed lookup returns null, and that user is left out without
                // stopping the page.
                PeopleDirectoryUser up = GetUserProfile(name, ctx);

                if (up != null)
                    users.Add(up);
            }
            TraceEvents.Log.Debug("GetUserList => Get User Profile Details - Done");

            //Iterate for next Bookmark or remove if it's done
            if (isComplete)
            {
                TraceEvents.Log.Debug("GetUserList => Removed Bookmark");
                // On the last page the bookmark keys are removed instead of advanced.
                _bookmark.RemoveBookmark();
            }
            else
            {
                TraceEvents.Log.Debug($"GetUserList => Set New Bookmark at {currentIndex + table.RowCount}");
                // Advances by the rows actually returned rather than by the page size, so a short
                // page does not skip rows.
                _bookmark.SetBookmark(currentIndex + table.RowCount);
            }

            var userCount = users.Count;

            // Users whose profile failed to load are absent from Users, and UserCount counts only
            // the loaded ones.
            PeopleDirectoryFetchResult records = new PeopleDirectoryFetchResult
            {
                Users = users,
                UserCount = userCount,
                IsComplete = isComplete,
                IsError = false,
                Message = string.Empty
            };

            TraceEvents.Log.Debug("GetUserList => End");

            return records;
        }


        /// <summary>
        /// For Every user/database record fetched from a datasource, creates a PeopleDirectoryUser Object that is part of the result collection 
        /// </summary>
        private PeopleDirectoryUser GetUserProfile(string userName, ClientContext ctx)
        {
            // Any exception while loading or copying is logged and yields null, which GetUserList
            // skips.
            TraceEvents.Log.Debug("GetUserProfile => Start");
            TraceEvents.Log.Info(userName);
            PeopleDirectoryUser wU = null;

            try
            {
                List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();

                TraceEvents.Log.Debug("GetUserProfile => Getting Properties - Start");
                //setup user profile loader
                PeopleManager peopleManager = new PeopleManager(ctx);

                //get all properties loaded for the current user
                PersonProperties personProperties;
                personProperties = peopleManager.GetPropertiesFor(userName);
                // Only AccountName and the profile property dictionary are requested, so other
                // PersonProperties members are not loaded by this call.
                ctx.Load(personProperties,
                    p => p.AccountName,
                    p => p.UserProfileProperties
                    );
                // Sends the profile request. UserProfileProperties is read only after this
                // returns.
                ClientContextExtensions.ExecuteQuery(ctx, "PeopleDirectoryUserFetcherServiceSP.GetUserProfile");

                TraceEvents.Log.Debug("GetUserProfile => Getting Properties - Done");

                // Copies the properties into a list so fallback entries can be appended below.
                // Each property value is also written to the info log.
                foreach (KeyValuePair<string, string> kvp in personProperties.UserProfileProperties)
                {
                    TraceEvents.Log.Info(kvp.Key + ": " + kvp.Value);
                    properties.Add(new KeyValuePair<string, string>(kvp.Key, kvp.Value));
                }

                TraceEvents.Log.Debug("GetUserProfile => Copy Fields - Done");
                // Each pair fills a standard field from its SharePoint-named counterpart only when
                // the standard field is absent. Order does not matter, because no target key is
                // also a source key.
                CopyFromFieldIfNotPresent("displayname", "preferredname", properties);
                CopyFromFieldIfNotPresent("jobtitle", "sps-jobtitle", properties);
                CopyFromFieldIfNotPresent("givenname", "firstname", properties);
                CopyFromFieldIfNotPresent("surname", "lastname", properties);
                CopyFromFieldIfNotPresent("officelocation", "office", properties);
                CopyFromFieldIfNotPresent("mail", "workemail", properties);
                CopyFromFieldIfNotPresent("userprincipalname", "sps-userprincipalname", properties);
                CopyFromFieldIfNotPresent("mobilephone", "cellphone", properties);
                CopyFromFieldIfNotPresent("businessphones", "workphone", properties);
                CopyFromFieldIfNotPresent("facsimiletelephonenumber", "fax", properties);
                TraceEvents.Log.Debug("GetUserProfile => Copy Fields - Done");

                wU = new PeopleDirectoryUser(properties.ToArray());

            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }

            TraceEvents.Log.Debug("GetUserProfile => End");
            return wU;
        }

        /// <summary>
        /// Adds fieldToAdd when no key matches it case-insensitively. The new value is taken from
        /// the first case-insensitive match for fieldToCopyFrom, or is an empty string if there is
        /// none. Example: with FirstName = Ann and no givenname key, ("givenname", "Ann") is
        /// appended. An existing GivenName key is left alone even if its value is empty.
        /// </summary>
        private static void CopyFromFieldIfNotPresent(string fieldToAdd, string fieldToCopyFrom, List<KeyValuePair<string, string>> properties)
        {
            TraceEvents.Log.Debug("CopyFromFieldIfNotPresent =>  Start");

            var foundList = properties.FindAll(x => x.Key.Equals(fieldToAdd, StringComparison.InvariantCultureIgnoreCase));

            if (foundList.Count == 0)
            {
                TraceEvents.Log.Debug("CopyFromFieldIfNotPresent =>  Found Field");
                var copyFromValue = "";

                var copyFromList = properties.FindAll(x => x.Key.Equals(fieldToCopyFrom, StringComparison.InvariantCultureIgnoreCase));

                if (copyFromList.Count > 0)
                {
                    copyFromValue = copyFromList[0].Value;
                }

                properties.Add(new KeyValuePair<string, string>(fieldToAdd, copyFromValue));

                TraceEvents.Log.Debug("CopyFromFieldIfNotPresent => Copied Field [" + fieldToAdd + "]");
            }
            TraceEvents.Log.Debug("CopyFromFieldIfNotPresent =>  End");
        }

        /// <summary>
        /// Builds a user from an already loaded PersonProperties, appending FullName, EmailAddress,
        /// Position and PhoneNumber after the raw profile properties. Title and Email are read
        /// without an availability check, so they must already be loaded on userProfile.
        /// </summary>
        private PeopleDirectoryUser ReadUser(PersonProperties userProfile)
        {

            List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();

            //Reading all user profile properties
            foreach (KeyValuePair<string, string> kvp in userProfile.UserProfileProperties)
                properties.Add(new KeyValuePair<string, string>(kvp.Key, kvp.Value));

            //Create the Full Name variable and adding it to the list
            properties.Add(new KeyValuePair<string, string>("FullName", userProfile.Title));

            //Create the Email Address variable and adding it to the list
            properties.Add(new KeyValuePair<string, string>("EmailAddress", userProfile.Email));

            //Create the Position variable and adding it to the list
            properties.Add(new KeyValuePair<string, string>("Position", userProfile.IsPropertyAvailable("Title") ? userProfile.Title : string.Empty));

            //Create the Phone Number variable and adding it to the list
            properties.Add(new KeyValuePair<string, string>("PhoneNumber", userProfile.IsPropertyAvailable("UserProfileProperties") && userProfile.UserProfileProperties.ContainsKey("WorkPhone") ? userProfile.UserProfileProperties["WorkPhone"] : string.Empty));

            return new PeopleDirectoryUser(properties.ToArray());
        }

        /// <summary>
        /// Turns each User element anywhere in the document into a user whose properties are that
        /// element's attribute names and values.
        /// </summary>
        private List<PeopleDirectoryUser> Read(XmlDocument xmlDoc)
        {

            List<PeopleDirectoryUser> siteUsers = new List<PeopleDirectoryUser>();

            try
            {
                foreach (XmlElement xU in xmlDoc.SelectNodes("//User"))
                {
                    List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();

                    foreach (XmlAttribute xA in xU.Attributes)
                        properties.Add(new KeyValuePair<string, string>(xA.Name, xA.Value));

                    siteUsers.Add(new PeopleDirectoryUser(properties.ToArray()));
                }
            }
            catch (Exception)
            {
                // Any failure discards the users already built, so the result is either the full
                // list or empty.
                siteUsers.Clear();
            }
            return siteUsers;
        }

        /// <summary>
        /// Must run before GetUserList, which reaches the service through _svc. The cast throws
        /// InvalidCastException if the resolved IUserService is not a UserService, and FetchUsers
        /// reports that as an error.
        /// </summary>
        public void InitSvc()
        {
            _iSvc = ObjectFactory.Resolve<IUserService>();
            _svc = (UserService)_iSvc;
        }
    }


}
