/*
 * Stores directory users in an encrypted XML file whose root Users element has CacheTime and
 * UserCount attributes and holds one User element per user, with each property stored as an
 * attribute. Write adds fetched users to that file. Read turns the User elements back into user
 * objects, and GetCachedInfo reports the root's time and count. Both read paths put their results
 * in the app cache, under "aadusers" and "aadcacheinfo", with a dependency on the file path. Read
 * always returns an empty group list, and the bookmark methods pass straight through to
 * PeopleUtility.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Zenlatro.Common;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using static Zenlatro.Logging.TraceEvents;

namespace Zenlatro.Interchange.Services
{
    public class PeopleDirectoryStorageHandlerService : BaseService, IPeopleDirectoryUserStorageHandler
    {
        public void Delete()
        {
            // The existence check makes Delete do nothing when no file has been written.
            if (AppManager.FileService.Exists(AadFilePath))
            {
                AppManager.FileService.Delete(AadFilePath);
            }
        }
        
        /// <summary>
        /// If a document is supplied, both the cache and the file are skipped and that XML is
        /// parsed instead, but the parsed users are still cached under "aadusers".
        /// </summary>
        public PeopleDirectoryReadResult Read(XmlDocument aadxmlDocument = null)
        {
            var result = new PeopleDirectoryReadResult
            {
                Users = ReadUser(aadxmlDocument),
                Groups = new List<PeopleDirectoryGroup>()
            };
            return result;
        }

        public PeopleCacheInfo GetCachedInfo()
        {
            var cacheInfo = AppManager.Caching.Get<PeopleCacheInfo>("aadcacheinfo", false);

            if (cacheInfo == null)
            {
                // These defaults are returned when the file is missing or cannot be parsed.
                cacheInfo = new PeopleCacheInfo { LastCacheTime = "Never", CachedUsersCount = 0 };
                if (AppManager.FileService.Exists(AadFilePath))
                {
                    try
                    {
                        var xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(GetDecryptedFileContent(AadFilePath));
                        // Expects the Users root to be the document's first node, and parses
                        // CacheTime with the invariant culture that Write uses to format it.
                        var aadCacheTime = DateTime.Parse(xmlDoc.FirstChild.Attributes["CacheTime"].Value, CultureInfo.InvariantCulture);
                        // A missing UserCount counts as 0.
                        cacheInfo.CachedUsersCount =
                            int.Parse(xmlDoc.FirstChild.Attributes["UserCount"] != null
                                ? xmlDoc.FirstChild.Attributes["UserCount"].Value
                                : "0");
                        cacheInfo.LastCacheTime = aadCacheTime.ToString(CultureInfo.InvariantCulture);
                        var dependency = new CacheDependencyParam(AadFilePath);
                        // The info is cached only after a successful parse, so a failed parse is
                        // tried again on the next call.
                        AppManager.Caching.Add("aadcacheinfo", cacheInfo, dependency, false);
                    }
                    catch (Exception ex)
                    {
                        if (ex.InnerException != null) Log.Error($"Error detail: {ex.InnerException.Message}");
                    }
                }
            }

            return cacheInfo;
        }

        public PeopleDirectoryStorageWriteResult Write(PeopleDirectoryFetchResult result)
        {
            var storageResult = new PeopleDirectoryStorageWriteResult();

            var users = result.Users;
            var xmlDoc = new XmlDocument();
            XmlElement rootElem;
            var usersCount = 0;

            // A new file gets a CacheTime stamp once. An existing file keeps its stored CacheTime,
            // and new User elements are appended after the stored ones.
            if (!AppManager.FileService.Exists(AadFilePath))
            {
                rootElem = xmlDoc.CreateElement("Users");
                rootElem.SetAttribute("CacheTime", DateTime.UtcNow.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                xmlDoc.LoadXml(GetDecryptedFileContent(AadFilePath, false));

                rootElem = (XmlElement)xmlDoc.FirstChild;
                // The stored count is the starting point: a file holding UserCount 10 plus 3
                // fetched users gives 13.
                usersCount = rootElem.Attributes["UserCount"] != null ? int.Parse(rootElem.GetAttribute("UserCount")) : 0;
            }

            foreach (var user in users)
            {
                var userElem = xmlDoc.CreateElement("User");
                foreach (var prop in user.Properties.Keys)
                {
                    // Every property key becomes an attribute name, so each key must be a valid
                    // XML name.
                    userElem.SetAttribute(prop, user.Properties[prop]);
                }
                rootElem.AppendChild(userElem);
                usersCount++;
            }
            rootElem.SetAttribute("UserCount", usersCount.ToString());
            // For a loaded file the root is already the document's child, so appending it again
            // leaves it as the only root.
            xmlDoc.AppendChild(rootElem);
            SaveEncryptedFileContent(xmlDoc, AadFilePath);

            // This is the running total stored in the file, not the size of this batch.
            storageResult.UserCount = usersCount;


            return storageResult;
        }

        public bool DoesStorageFileExist()
        {
            // Check if file exists
            return AppManager.FileService.Exists(AadFilePath);
        }
        
        public List<string> GetDeletedWorkspaceBookmarks()
        {
            return PeopleUtility.GetDeletedWorkspaceBookmarks();
        }

        public bool SetDeleteWorkspaceBookmark(string workspaceId)
        {
            return PeopleUtility.SetDeleteWorkspaceBookmark(workspaceId);
        }

        private List<PeopleDirectoryUser> ReadUser(XmlDocument xmlDoc)
        {
            List<PeopleDirectoryUser> users = null;
            try
            {
                //Check AAD Xml file in cache
                if (xmlDoc == null)
                    users = AppManager.Caching.Get<List<PeopleDirectoryUser>>("aadusers", false);
                //If not fetch from Xml and then store in cache

                if (users == null)
                {
                    users = new List<PeopleDirectoryUser>();
                    // The cache is consulted only when no document is supplied.
                    if (xmlDoc == null)
                    {
                        if (!AppManager.FileService.Exists(AadFilePath))
                        {
                            // A missing file gives an empty list, and nothing is cached.
                            return users;
                        }
                        xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(GetDecryptedFileContent(AadFilePath));
                    }
                    //Select each user from xml
                    foreach (XmlElement node in xmlDoc.SelectNodes("//User"))
                    {
                        var fields = new List<KeyValuePair<string, string>>();

                        // Each attribute of a User element becomes one key/value pair, in document
                        // order.
                        foreach (XmlAttribute attr in node.Attributes)
                        {
                            fields.Add(new KeyValuePair<string, string>(attr.Name, attr.Value));
                        }
                        users.Add(new PeopleDirectoryUser(fields.ToArray()));
                    }

                    var dependency = new CacheDependencyParam(AadFilePath);
                    AppManager.Caching.Add("aadusers", users, dependency, false);
                }
            }
            catch (Exception ex)
            {
                // Users collected before the failure are discarded, so the caller never gets
                // partial results.
                users.Clear();
                Log.Error(ex.InnerException != null ? $"Error detail: {ex.InnerException.Message}" : $"Error detail: {ex.Message}");
            }

            return users;
        }

        /// <summary>
        /// No configuration is read, so the service needs no setup before its other methods are
        /// called.
        /// </summary>
        public void Initialize(Dictionary<string, object> configuration)
        {
        }
    }
}
