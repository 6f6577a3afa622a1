/*
 * Deletes a user's previously stored profile pictures from storage, using the picture values saved
 * in that user's earlier row in userTable. It only acts when storage is set and savePictureAsList
 * names at least one key.
 */
#region using directives

using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web;
using Zenlatro.Common;
using Zenlatro.PeopleSync.Core.ExtensionMethod;
using Zenlatro.PeopleSync.Core.Interfaces;
using Azure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Serilog;
using Serilog.Core;

#endregion

namespace Zenlatro.PeopleSync.Core
{
    public partial class SyncTask
    {
        
        /// <summary>
        /// Each key in savePictureAsList whose value is present in the stored row leads to one
        /// awaited delete, one after another.
        /// </summary>
        private async Task DeleteProfilePictureIfDefinedAsync(string partitionKey, string objectId)
        {
            

            if (storage != null && savePictureAsList.Count > 0)
            {
                var data = userTable.GetData(partitionKey, objectId, syncRequest);

                if (data != null && data.Count > 0) //If there was no previous data, there is no stale picture to clean up.
                {
                    foreach (var key in savePictureAsList)
                    {
                        // The stored row is read differently per backend: for Azure table storage,
                        // values sit in the first entity's Properties; otherwise data is indexed
                        // by key directly.
                        if (userTable.IsAzureTableStorage())
                        {
                            if (data[0].Properties.ContainsKey(key))
                            {
                                // The stored property value is turned into a file name before
                                // deletion.
                                await storage.DeleteProfilePicture(Utility.GetProfilePictureFileName(data[0].Properties[key].PropertyAsObject.ToString()));
                            }
                        }
                        else
                        {
                            if (data.ContainsKey(key))
                            {
                                await storage.DeleteProfilePicture(Utility.GetProfilePictureFileName(data[key]));
                            }
                        }
                    }
                }
            }

        }
    }
}
