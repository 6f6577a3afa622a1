/*
 * Narrows a fetched batch to users that have a non-empty given name and surname and whose
 * AccountEnabled value, if non-empty, parses as true. UserCount is then set to match the filtered
 * list.
 */
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Interchange.Services
{
    public class PeopleDirectoryUserProcessorService : BaseService, IPeopleDirectoryUserProcessor
    {
        Dictionary<string, string> _options;

        public void Initialize(System.Collections.Generic.Dictionary<string, string> processorOptions)
        {
            this._options = processorOptions;
        }

        public PeopleDirectoryFetchResult Execute(PeopleDirectoryFetchResult fetchedUsers)
        {
            try
            {
                // An empty AccountEnabled keeps the user. Text that bool.Parse rejects, such as
                // "yes", throws, which flags the batch as an error. Users then keeps its
                // unfiltered list, because the assignment never happens.
                fetchedUsers.Users = fetchedUsers.Users.Where(user => !string.IsNullOrEmpty(user.GetValueForProperty("GivenName"))
                && !string.IsNullOrEmpty(user.GetValueForProperty("Surname"))
                && (user.GetValueForProperty("AccountEnabled") != "" ? bool.Parse(user.GetValueForProperty("AccountEnabled")) == true : true)).ToList();
                fetchedUsers.UserCount = fetchedUsers.Users.Count;
            }
            catch (Exception ex)
            {
                fetchedUsers.IsError = true;
                fetchedUsers.Message = "\nError processing Users. " + ex.Message + " " + ex.InnerException?.Message;
                TraceEvents.Log.Error(fetchedUsers.Message);
            }

            return fetchedUsers;
        }
    }
}
