/*
 * Stores and reads comments in a SharePoint list through the client object model. AddAsync writes
 * one list item with a newly generated id and a backslash-separated path, then clears the search
 * and list caches. GetAllAsync runs a paged search filtered by app, item and parent. It then
 * counts direct replies for each comment on the page and attaches replies whose ParentId is among
 * those comments. GetCountAsync counts the items for an item and app pair, and the remaining
 * interface members throw NotSupportedException. The three working methods each call
 * SetHttpContext before GetClientContext inside Task.Run.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Interfaces.Repository;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Collaboration;
using Zenlatro.Interchange.Core.Entities.Item;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading.Tasks;

namespace Zenlatro.Interchange.Services.Repository
{
    public class CommentSpRepository : BaseService, IRepository<Comment>
    {
        public async Task<bool> AddAsync(Comment comment)
        {
            // The id is set on the caller's object before the write, so the caller can read the
            // new id afterwards; the same value is stored in the CommentId field.
            comment.Id = Guid.NewGuid();
            return await Task.Run(() =>
            {
                SetHttpContext();
                using (ClientContext context = GetClientContext())
                {
                    Web web = GetWeb(context);

                    Guid guid;
                    // The CommentsListName setting may hold either a list GUID or a list title; a
                    // value that parses as a GUID is looked up by id, anything else by title.
                    List list = Guid.TryParse(AppSettings.CommentsListName, out guid) ? web.Lists.GetById(guid) : web.Lists.GetByTitle(AppSettings.CommentsListName);

                    ListItemCreationInformation listCreationInformation = new ListItemCreationInformation();
                    ListItem newListItem = list.AddItem(listCreationInformation);

                    // Path example: a comment with id A and no parent gets "\A", while one whose
                    // parent is P gets "\P\A"; only the direct parent is prefixed.
                    string path = string.Format("\\{0}", comment.Id);
                    if(comment.ParentId != Guid.Empty){
                        path = string.Format("\\{0}{1}", comment.ParentId, path);
                    }

                    newListItem["CommentId"] = comment.Id.ToString();
                    newListItem["ItemId"] = comment.ItemId;
                    newListItem["AppId"] = comment.AppId;
                    newListItem["UserPrincipal"] = comment.CommentBy;
                    newListItem["Comment"] = comment.Description;
                    newListItem["Path"] = path;
                    // Top-level comments store Guid.Empty in its string form here, which is the
                    // value GetAllAsync filters on when no parent is requested.
                    newListItem["ParentId"] = comment.ParentId.ToString();
                    newListItem.Update();

                    context.ExecuteQuery("CommentSpRepository.AddAsync");
                }

                // Cached search results and cache keys for the comments list are removed after the
                // write, so later reads go back to SharePoint and see the new item.
                AppManager.Caching.RemoveAll(new[] { SearchCachingKeys.GetWithSiteIdNoHash() });
                ClearCacheKeysFor(AppSettings.CommentsListName);

                return true;
            });
        }

        /// <summary>
        /// This method and the following repository members are not supported and throw
        /// NotSupportedException; only add, list and count are implemented.
        /// </summary>
        public Task<bool> UpdateAsync(Comment item)
        {
            throw new NotSupportedException();
        }

        public Task<bool> DeleteAsync(Comment item)
        {
            throw new NotSupportedException();
        }

        public Task<Comment> GetAsync(object criteria)
        {
            throw new NotSupportedException();
        }

        public Task<Comment> GetByIdAsync(string Id)
        {
            throw new NotSupportedException();
        }

        public Task<bool> DeleteAllAsync(Comment item)
        {
            throw new NotSupportedException();
        }

        public async Task<List<Comment>> GetAllAsync(object criteria)
        {
            // Criteria that are not a GetCommentRequest, including null, produce an empty list
            // without contacting SharePoint.
            var request = criteria as GetCommentRequest;
            var comments = new List<Comment>();
            if (request == null)
                return comments;

            // When ParentId is Guid.Empty, the filter matches the empty-GUID string that AddAsync
            // stores for top-level comments, so only top-level comments are returned.
            Guid parentId = Guid.Empty;
            if (!request.ParentId.Equals(Guid.Empty))
            {
                parentId = request.ParentId;
            }

            var expressions = new List<Expression>
            {
                GenericListPropertyExpression.GetStringProperty("AppId").EqualTo(request.AppId),
                GenericListPropertyExpression.GetStringProperty("ItemId").EqualTo(request.ItemId),
                GenericListPropertyExpression.GetStringProperty("ParentId").EqualTo(parentId.ToString())
            };

            // Paging is taken from the request's PageRequest, so one call returns a single page of
            // comments.
            var searchCriteria = new CamlQueryCriteria
            {
                ListName = AppSettings.CommentsListName,
                SelectFields = ExpressionUtility.SelectDefaultFieldsUnionWith(new[] { "CommentId", "ParentId",
                    "Comment", "ItemId", "AppId", "UserPrincipal" }),
                Filter = Expression.And(expressions),
                Paging = new Paging
                {
                    PageIndex = request.PageRequest.PageIndex,
                    PageSize = request.PageRequest.PageSize
                }
            };


            return await Task.Run(() =>
            {
                SetHttpContext();
                using (ClientContext context = GetClientContext())
                {
                    var web = GetWeb(context);
                    var response = Search(searchCriteria, context, web);

                    // The total row count is written back onto the caller's request object so the
                    // caller can page through the results.
                    request.PageRequest.TotalRows = response.ResultRowsCount;
                    foreach (Item item in response.RelevantResults)
                    {
                        comments.Add(ReadComment(item));
                    }

                    // Update Replies count
                    var commentIds = comments.Select(by => by.Id).ToList();
                    // An empty page returns here, which skips both reply lookups.
                    if (commentIds.Count == 0)
                        return comments;

                    Guid guid;
                    List list = Guid.TryParse(AppSettings.CommentsListName, out guid) ? web.Lists.GetById(guid) : web.Lists.GetByTitle(AppSettings.CommentsListName);

                    foreach (var comment in comments)
                    {
                        // Each comment on the page costs one CAML query and one ExecuteQuery round
                        // trip. Its Replies value is the number of list items whose ParentId
                        // equals that comment's id.
                        string strCaml = $"<View><Query><Where><Eq><FieldRef Name='ParentId' /><Value Type='Text'>{comment.Id}</Value></Eq></Where></Query></View>";
                        var query = new CamlQuery() { ViewXml = strCaml };

                        ListItemCollection items = list.GetItems(query);
                        context.Load(items);
                        context.ExecuteQuery("CommentSpRepository.GetAllAsync");
                        comment.Replies = items.Count;
                    }
                    // Update Replies count

                    // Update nested replies.
                    var nexSearchCriteria = new CamlQueryCriteria
                    {
                        ListName = AppSettings.CommentsListName,
                        SelectFields = ExpressionUtility.SelectDefaultFieldsUnionWith(new[] { "CommentId", "ParentId",
                                            "Comment", "ItemId", "AppId", "AppId", "UserPrincipal" }),
                        Filter = new StringPropertyExpression("ParentId").In(string.Join(",", commentIds.ToArray()))
                    };

                    // A second search fetches every item whose ParentId is one of the page's
                    // comment ids, passed to In as a single comma-joined string.
                    response = Search(nexSearchCriteria, context, web);
                    foreach (Item item in response.RelevantResults)
                    {
                        Comment reply = ReadComment(item);
                        // A reply is added to the Children of its parent on this page; a result
                        // whose ParentId matches no comment on the page is not attached.
                        Comment currentComment = comments.FirstOrDefault(x => x.Id == reply.ParentId);
                        if (currentComment != null)
                        {
                            currentComment.Children.Add(reply);
                        }
                    }
                    // Update nested replies.
                }

                return comments;
            });
        }

        public async Task<int> GetCountAsync(object criteria)
        {
            // This method expects a CommentRequest rather than the GetCommentRequest used by
            // GetAllAsync; any other criteria type returns 0.
            var request = criteria as CommentRequest;
            if (request == null)
                return 0;

            return await Task.Run(() =>
            {
                SetHttpContext();
                using (ClientContext context = GetClientContext())
                {
                    Web web = GetWeb(context);

                    Guid guid;
                    List list = Guid.TryParse(AppSettings.CommentsListName, out guid) ? web.Lists.GetById(guid) : web.Lists.GetByTitle(AppSettings.CommentsListName);

                    // ItemId and AppId are XML-escaped before they are placed in the CAML. There
                    // is no ParentId condition, so the count covers all comments for the item and
                    // app, replies included.
                    string strCaml = @"<View><Query><Where><And><Eq><FieldRef Name='ItemId' /><Value Type='Text'>" + SecurityElement.Escape(request.ItemId) + "</Value></Eq><Eq><FieldRef Name='AppId' /><Value Type='Text'>" + SecurityElement.Escape(request.AppId) + "</Value></Eq></And></Where><GroupBy><FieldRef Name='AppId' /><FieldRef Name='ItemId' /></GroupBy></Query></View> ";
                    var query = new CamlQuery() { ViewXml = strCaml };

                    ListItemCollection items = list.GetItems(query);
                    context.Load(items);
                    context.ExecuteQuery("CommentSpRepository.GetCountAsync");

                    return items.Count;
                }
            });
        }

        /// <summary>
        /// Expects the CommentId, ParentId, Comment, ItemId, AppId, UserPrincipal and Created
        /// fields on the item; CommentId and ParentId must hold GUID strings, and Created is
        /// converted to a DateTime.
        /// </summary>
        private static Comment ReadComment(Item item)
        {
            return new Comment()
            {
                Id = new Guid(Convert.ToString(item.Fields.FirstOrDefault(f => f.Name.Equals("CommentId")).Value)),
                ParentId = new Guid(Convert.ToString(item.Fields.FirstOrDefault(f => f.Name.Equals("ParentId")).Value)),
                Description = Convert.ToString(item.Fields.FirstOrDefault(f => f.Name.Equals("Comment")).Value),
                ItemId = Convert.ToString(item.Fields.FirstOrDefault(f => f.Name.Equals("ItemId")).Value),
                AppId = Convert.ToString(item.Fields.FirstOrDefault(f => f.Name.Equals("AppId")).Value),
                CommentBy = Convert.ToString(item.Fields.FirstOrDefault(f => f.Name.Equals("UserPrincipal")).Value),
                DateCreated = Convert.ToDateTime(item.Fields.FirstOrDefault(f => f.Name.Equals("Created")).Value)
            };
        }
    }
}
