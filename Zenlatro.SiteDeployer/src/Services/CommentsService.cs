/*
 * Exports every comment in the NewsComments_AK SharePoint list to JSON files under the site's
 * Export folder. For each comment, Export resolves the referenced list's ID, caching one lookup
 * per list name. When multilingual is enabled, it also loads the referenced item to pick the
 * language and a multilingual parent. The Build helpers turn list fields into an ExportedComment
 * with author, message, item reference and an editorState payload. WriteToFile then splits the
 * results into files of at most MaxCommentsInFile entries.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Models;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zenlatro.SiteDeployer.Services
{
    public class CommentsService : SPWrapperBase
    {
        private const string ColReferencedListName = "ReferenceListName";
        private const string ColReferencedId = "StoreId";
        private const string ColCommentText = "NewsComment";
        private const string ColModifiedBy = "Editor";
        private const string ColCreated = "Created";
        private const string ColModified = "Modified";
        private const string ColLanguageId = "AkLanguageId";
        private const string ColAkId = "AkId";
        private const string ColId = "ID";
        private const string ColGuid = "GUID";

        /// <summary>
        /// Example: 4500 comments are written as Comments1.json with 2000, Comments2.json with 2000
        /// and Comments3.json with 500.
        /// </summary>
        private const int MaxCommentsInFile = 2000;

        public CommentsService(SiteDeployerProperties properties) : base(properties)
        {
        }

        public void Export()
        {
            var commentsListName = "NewsComments_AK";
            Console.WriteLine("Exporting comments from " + commentsListName);
            var listService = new ListService(_deployerProperties);
            //comment fields to query
            var fields = new List<string>
            {
                ColId,
                ColGuid,
                ColReferencedListName,
                ColReferencedId,
                ColCommentText,
                ColModifiedBy,
                ColCreated,
                ColModified
            };

            //referenced item fields to query
            var referencedItemFields = new List<string>
            {
                ColLanguageId,
                ColAkId
            };

            //referenced item query to use
            var referencedItemQueryParams = new Dictionary<string, string>()
            {
                { ColId, "" }
            };

            //referenced list id cache
            var listIdMap = new Dictionary<string, string>();
            var comments = listService.GetItemsFromList(commentsListName, null, fields, false);
            var exportedComments = new List<ExportedComment>();

            foreach (var commentItem in comments)
            {
                var id = commentItem[ColId];
                var refListName = (string)commentItem[ColReferencedListName];
                //try to get referenced list ID
                if (!listIdMap.TryGetValue(refListName, out var refListId))
                {
                    refListId = listService.GetListIdByListName(refListName);
                    listIdMap[refListName] = refListId;
                }

                //can't continue without list id
                if (string.IsNullOrEmpty(refListId))
                {
                    Console.WriteLine($"Unable to find list ID for referenced list name {refListName}; comment {id} will not be exported!");
                    continue;
                }

                var refId = commentItem[ColReferencedId].ToString();
                ListItem refItem = null;

                //determine language id and ak id, if needed for multilingual
                if (IsMultingualEnabled)
                {
                    //look up parent content item
                    referencedItemQueryParams[ColId] = refId;
                    var refItems = listService.GetItemsFromList(refListName, referencedItemQueryParams, referencedItemFields, false);

                    // Both zero and multiple matches leave refItem null, so the comment keeps the
                    // default language and gets no ParentId.
                    if (refItems.Count != 1)
                    {
                        Console.WriteLine($"Unable to find referenced item {refListName}.{refId}; comment {id} will be exported without ParentId!");
                    }
                    else
                    {
                        refItem = refItems[0];
                    }
                }

                var languageId = LanguageId;

                if (refItem != null)
                {
                    try
                    {
                        //Try to get the content's language ID
                        languageId = Convert.ToInt32(refItem[ColLanguageId]);
                    }
                    catch (Exception)
                    {
                    }
                }

                var message = BuildMessage(commentItem, languageId);

                if (message == null)
                {
                    Console.WriteLine($"Comment {id} has no text; will not be exported!");
                    continue;
                }
                // Builds a 5-character block key. Example: Next() returning 123456 gives 123456 ×
                // 32 = 3950592, and the first five digits give "39505".
                var random = new Random();
                var numString = Math.Floor(random.Next() * Math.Pow(2, 5)).ToString().Substring(0, 5);
                // Builds a single unstyled block holding the comment text, with one empty mention
                // entity. JsonConvert.ToString quotes and escapes the text so it is a valid JSON
                // string literal inside the payload.
                var editorState = "{\"blocks\":[{\"key\":\"" + numString + "\",\"text\":" + JsonConvert.ToString(message.Text) + ",\"type\":\"unstyled\",\"inlineStyleRanges\":[],\"data\":{},\"depth\":0,\"entityRanges\":[{\"offset\":0,\"length\":0,\"key\":0}]}],\"entityMap\":{\"0\":{\"type\":\"mention\",\"mutability\":\"SEGMENTED\",\"data\":{\"mention\":{\"name\":\"\",\"id\":\"\",\"link\":\"\",\"avatar\":\"\"}}}}}";
                exportedComments.Add(new ExportedComment
                {
                    Id = commentItem[ColGuid].ToString(),
                    Message = message,
                    Author = BuildAuthor(commentItem),
                    Item = BuildItemReference(refListId, refId, refItem),
                    CreatedDate = (DateTime)commentItem[ColCreated],
                    LastModifiedDate = (DateTime)commentItem[ColModified],
                    Extend = new Dictionary<string, string>() { { "editorState", editorState } }
                });
            }

            WriteToFile(exportedComments);
        }

        private ExportedComment.UserId BuildAuthor(ListItem item)
        {
            // The Editor value is cast to a user field. Its display name becomes Name and its
            // email becomes UserPrincipalName.
            var user = (FieldUserValue)item[ColModifiedBy];
            return new ExportedComment.UserId
            {
                Name = user.LookupValue,
                UserPrincipalName = user.Email
            };
        }

        private ExportedComment.MultilingualText BuildMessage(ListItem item, int langId)
        {
            // Only a null text field is rejected; an empty string is still exported.
            if (item[ColCommentText] == null)
            {
                return null;
            }

            var message = new ExportedComment.MultilingualText();
            message.LanguageId = langId;
            message.Text = item[ColCommentText].ToString();
            return message;
        }

        /// <summary>
        /// Example: list ID "abc", refId "12" and AkId 5 give Id "abc-12" with ParentId "abc-5". If
        /// AkId is 12, ParentId stays null so a root item never points at itself.
        /// </summary>
        private ExportedComment.ItemReferenceBase BuildItemReference(string refListId, string refId, ListItem refItem)
        {
            var item = new ExportedComment.ItemReferenceBase
            {
                Id = $"{refListId}-{refId}",
                ParentId = null
            };

            //if there are multiple languages and the parent item is also a child of another item,
            //we want the parent ID to point at the main multilingual parent
            if (IsMultingualEnabled && refItem != null && refItem[ColAkId] != null)
            {
                var rootRefId = $"{refListId}-{refItem[ColAkId]}";

                if (item.Id != rootRefId)
                {
                    item.ParentId = $"{refListId}-{refItem[ColAkId]}";
                }
            }

            return item;
        }

        private void WriteToFile(List<ExportedComment> comments, int fileNbr = 1)
        {
            //nothing to write
            if (comments == null || comments.Count <= 0)
            {
                return;
            }

            //check dir exists
            var path = _deployerProperties.EnvironmentalPath + "SiteDefinitions\\" + _deployerProperties.AssetDirectory + "\\Export";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            //Create new file
            path += $"\\Comments{fileNbr}.json";
            using (System.IO.File.Create(path)) { }

            List<ExportedComment> remainingComments = null;

            // Splitting changes the list passed in: it is cut down to the first 2000 entries in
            // place, and the rest are copied to remainingComments first.
            if (comments.Count > MaxCommentsInFile)
            {
                int nbrToRemove = comments.Count - MaxCommentsInFile;
                remainingComments = new List<ExportedComment>(comments.GetRange(MaxCommentsInFile, nbrToRemove));
                comments.RemoveRange(MaxCommentsInFile, nbrToRemove);
            }

            //Write to file
            using (StreamWriter sw = System.IO.File.CreateText(path))
            {
                var serializer = new JsonSerializer();
                serializer.Serialize(sw, comments);
            }

            Console.WriteLine($"{comments.Count} comments exported to {path}");

            //Write the remaining comments to the next file
            if (remainingComments != null && remainingComments.Count > 0)
            {
                // Each call writes one file, so the recursion depth equals the number of files.
                WriteToFile(remainingComments, ++fileNbr);
            }
        }
    }
}
