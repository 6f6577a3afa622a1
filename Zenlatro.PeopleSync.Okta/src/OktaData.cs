/*
 * Builds Okta REST URLs for users, groups and their memberships, fetches them with an API key,
 * follows paging through the Link response header, and turns returned JSON into lists of string
 * dictionaries. Callers pass the previous next-link and a hasMore flag, and the URL builders add a
 * lastUpdated filter stamped with the current UTC time only when hasMore is false. Mapping runs
 * each JSON object through Utility's Deserialize, ExtractData, FilterData and FieldMapping, and
 * users also pass through ConvertValue. Every URL built here starts with the tenant's
 * ExternalLoginUri taken from the SyncRequest given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Newtonsoft.Json.Linq;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;

namespace Zenlatro.PeopleSync.Okta
{
    public class OktaData
    {
        /// <summary>
        /// Used only for the tenant base URI; the mapping methods read the config argument they are
        /// passed instead.
        /// </summary>
        private readonly SyncRequest _configuration;
        public OktaData(SyncRequest syncRequest)
        {
            _configuration = syncRequest ?? throw new ArgumentNullException(nameof(syncRequest));
        }

        /// <summary>
        /// The apikey string is sent verbatim as the Authorization header, and the call blocks on
        /// the result without checking the status code.
        /// </summary>
        internal HttpResponseMessage GetResponseResult(string url, string apikey)
        {
            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            httpClient.DefaultRequestHeaders.Add("Authorization", apikey);
            return httpClient.GetAsync(url).Result;
        }

        internal string GetNextLink(HttpResponseHeaders response)
        {
            var nextLink = string.Empty;
            foreach (var values in response.GetValues("Link"))
            {
                var splittedValues = values.Split(';');
                if (splittedValues.Length > 1)
                {
                    var rel = splittedValues[1].Split('=')[1];
                    if (rel.Contains("next"))
                    {
                        nextLink = splittedValues[0].Replace("<", string.Empty)
                            .Replace(">", string.Empty);
                    }
                }
            }

            return nextLink;
        }

        /// <summary>
        /// A non-empty link is kept as given. Otherwise, an empty objectId gives the collection
        /// URL, and objectId "abc" gives ExternalLoginUri + "/api/v1/users/abc".
        /// </summary>
        internal string GetUserLink(string link, string objectId, bool hasMore)
        {
            var url = link;
            if (string.IsNullOrEmpty(url))
            {
                url = string.IsNullOrEmpty(objectId)
                    ? _configuration.TenantConfiguration.ExternalLoginUri + "/api/v1/users"
                    : _configuration.TenantConfiguration.ExternalLoginUri + "/api/v1/users/" + objectId;
            }

            if (!hasMore)
            {
                // Milliseconds are always written as .000 with a Z suffix, and any filter already
                // in the URL is overwritten.
                url = GetUpdatedUri(url, "filter", $"lastUpdated gt \"{DateTime.UtcNow:yyyy-MM-dd'T'HH:mm:ss.000Z}\"");
            }

            return url;
        }

        internal string GetGroupLink(string link, string objectId, bool hasMore)
        {
            var url = link;
            if (string.IsNullOrEmpty(url))
            {
                url = string.IsNullOrEmpty(objectId)
                    ? _configuration.TenantConfiguration.ExternalLoginUri + "/api/v1/groups"
                    : _configuration.TenantConfiguration.ExternalLoginUri + "/api/v1/groups/" + objectId;
            }

            if (!hasMore)
            {
                // The format reuses placeholder {0}, so both conditions share one timestamp.
                url = GetUpdatedUri(url, "filter",
                    string.Format("(lastUpdated gt \"{0:yyyy-MM-dd'T'HH:mm:ss.000Z}\" or lastMembershipUpdated gt \"{0:yyyy-MM-dd'T'HH:mm:ss.000Z}\")", DateTime.UtcNow));
            }

            return url;
        }

        internal string GetGroupMembersLink(string objectId)
        {
            return _configuration.TenantConfiguration.ExternalLoginUri + "/api/v1/groups/" + objectId + "/users";
        }

        internal string GetUserGroupsLink(string objectId)
        {
            return _configuration.TenantConfiguration.ExternalLoginUri + "/api/v1/users/" + objectId + "/groups";
        }

        private static string GetUpdatedUri(string link, string param, string newValue)
        {
            var query = link.IndexOf('?') >= 0 ? link[link.IndexOf('?')..] : null;
            var qscoll = query != null
                ? HttpUtility.ParseQueryString(query)
                : HttpUtility.ParseQueryString(string.Empty);

            if (qscoll[param] == null)
                qscoll.Add(param, newValue);
            else
                qscoll[param] = newValue;
            var hasQuery = link.IndexOf('?') >= 0;
            return $"{(hasQuery ? link.Substring(0, link.IndexOf('?')) : link)}?{qscoll}";
        }

        /// <summary>
        /// A null or empty response yields an empty dictionary instead of a parse error.
        /// </summary>
        internal Dictionary<string, string> GetUser(string output, SyncRequest config)
        {
            return string.IsNullOrEmpty(output)
                ? new Dictionary<string, string>()
                : User(JObject.Parse(output), config);
        }

        internal List<Dictionary<string, string>> MapUser(dynamic output, SyncRequest config)
        {
            var users = new List<Dictionary<string, string>>();
            // The output must be the text of a JSON array, or parsing throws.
            var userJArray = JArray.Parse(output);
            foreach (var user in userJArray)
            {
                users.Add(User(user, config));
            }

            return users;
        }

        private Dictionary<string, string> User(dynamic user, SyncRequest config)
        {
            Dictionary<string, dynamic> userData = Utility.Deserialize(user);
            Dictionary<string, string> dict = Utility.ExtractData(userData, "");
            // When FetchProperties lists no user properties, FilterData receives an empty array;
            // otherwise the list from FetchPropertyList is passed.
            var mapUser = Utility.FieldMapping(Utility.FilterData(dict, config.TenantConfiguration.FetchProperties.UserProperties.Length > 0 ? config.TenantConfiguration.FetchPropertyList.UserProperties : new string[] { }),
                config.SyncFields.UserSyncFields, config.SyncFields.SyncFieldPrefix,
                config.SyncFields.SyncFieldPrefixExcludes, config.StorageConfiguration.Fields);
            return Utility.ConvertValue(config.TenantConfiguration.FetchPropertyList, mapUser);
        }

        internal List<Dictionary<string, string>> MapGroup(dynamic output, SyncRequest config)
        {
            var groups = new List<Dictionary<string, string>>();
            var groupJArray = JArray.Parse(output);
            foreach (var g in groupJArray)
            {
                Dictionary<string, dynamic> groupData = Utility.Deserialize(g);
                Dictionary<string, string> dict = Utility.ExtractData(groupData, "");
                // Unlike User, the mapped group is added without the ConvertValue step.
                var group = Utility.FieldMapping(Utility.FilterData(dict, config.TenantConfiguration.FetchProperties.GroupProperties.Length > 0 ? config.TenantConfiguration.FetchPropertyList.GroupProperties : new string[] { }),
                    config.SyncFields.GroupSyncFields, config.SyncFields.SyncFieldPrefix,
                    config.SyncFields.SyncFieldPrefixExcludes, config.StorageConfiguration.Fields);
                groups.Add(group);
            }

            return groups;
        }
    }
}
