/*
 * Reads, deletes, checks and writes instruction records kept in a SharePoint list whose title
 * comes from AppSettings.ZenlatroIdsConfig. Each public operation opens its own ClientContext,
 * loads the web's lists, picks that list by a case-insensitive title match, and then finds the
 * record by its title. A record's reference-list field holds newline-separated titles of further
 * lists. GetItem turns each of those lists into a category holding its fields, and Delete removes
 * each of them before the record itself and its control-app entry. CheckInstructionSet runs a
 * trial query and, once it succeeds, caches a "true" flag under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Entities.Instructions;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Services.Instructions;
using Microsoft.SharePoint.Client;

namespace Zenlatro.Interchange.Services
{
    public partial class InstructionService : BaseService, IInstructionService
    {
        /// <summary>
        /// Per-instance lock, so it only serializes CheckInstructionSet calls made on the same
        /// service instance.
        /// </summary>
        private readonly object _checkInstructionSet = new object();

        /// <summary>
        /// <see cref="IInstructionService.GetItem"/>
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        public Instruction GetItem(string title)
        {
            // Returned even when no record matches, with its members left at their defaults, so
            // callers get an empty instruction rather than null.
            var instruction = new Instruction();
            var instructionList = AppSettings.ZenlatroIdsConfig;
    
            using (ClientContext c = GetClientContext())
            {
                var web = GetWeb(c, instructionList);
                var lists = web.Lists;
                // LoadQuery plus ExecuteQuery fetches the lists in one round trip; the title match
                // below then runs in memory over that result.
                var listsCol = c.LoadQuery(lists);
                web.Context.ExecuteQuery("InstructionService.GetItem");
                var list = listsCol.FirstOrDefault(folder => folder.Title.Equals(instructionList, StringComparison.InvariantCultureIgnoreCase));

                ListItem item = ListServiceInstance.GetListItemByTitleFieldValuesAsText("", title, list, c);

                if (item != null)
                {
                    instruction.Id = item.Id.ToString();
                    instruction.Name = item["Title"].ToString();
                    var fieldService = new FieldService();
                    // The text forms of the fields are read; the reference list is split on
                    // Environment.NewLine with empty entries dropped, so on Windows
                    // "Orders\r\n\r\nParts" gives Orders and Parts.
                    var referenceList = item.FieldValuesAsText[InterChangeKeys.IdsReferencelist];
                    instruction.OrderFields = item.FieldValuesAsText[InterChangeKeys.IdsOrderFields];
                    string[] refList = referenceList.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                    instruction.CategoryList = new List<InstructionCategory>();
                    foreach (var refItem in refList)
                    {
                        // A category is added for every entry, even when no list with that title
                        // exists, in which case its FieldList stays unset.
                        InstructionCategory items = new InstructionCategory() { Category = refItem };
                        var subList = ListServiceInstance.GetListByTitle(items.Category, c);
                        if (subList != null)
                        {
                            items.FieldList = ReorderFields(fieldService.GetAllFieldsInTheList(subList, c), instruction.OrderFields);
                            if (items.FieldList != null && items.FieldList.Count > 0)
                            {
                                // Overwritten for each category that has fields, so the last such
                                // list decides IsHidden.
                                instruction.IsHidden = subList.Hidden;
                            }
                        }
                            instruction.CategoryList.Add(items);
                    }

                    // The control app is matched by instruction name, ignoring case; its image and
                    // role names are attached only to the first category.
                    var control = Context.Config.Apps.ContainsKey("control") ? Context.Config.Apps["control"].FirstOrDefault(x => x.Id.Equals(instruction.Name, StringComparison.InvariantCultureIgnoreCase)) : null;
                    if (control != null)
                    {
                        instruction.CategoryList[0].Image = control.Image;
                        instruction.CategoryList[0].Authorization = new List<string>();
                        foreach(var auth in control.Authorization)
                        {
                            instruction.CategoryList[0].Authorization.Add(auth.Role);
                        }
                    }
                }
            }
            return instruction;
        }

        /// <summary>
        /// Puts the fields named in the comma-separated orderFields first, in that order, then
        /// appends the remaining fields in their original order. A name that matches no field is
        /// dropped, unless it contains ".category-item", in which case a text placeholder with that
        /// name is inserted. Names are compared exactly, with no trimming. An empty string returns
        /// the input list unchanged. Example: fields A, B, C with "C,x.category-item,A" give C, the
        /// placeholder, A, B.
        /// </summary>
        private static List<BaseField> ReorderFields(List<BaseField> fields, string orderFields)
        {
            var reorderFields = new List<BaseField>();
            if (orderFields!="")
            {
                string[] orderfield = orderFields.Split(new[] { ',' });
                foreach (var field in orderfield)
                {
                    // Takes the first field with exactly that name, or null.
                    var indexfield = (fields.Where(i => i.Name == field).Count() > 0) ? fields.Where(i => i.Name == field).First() : null;
                    if (indexfield !=null)
                    {
                        reorderFields.Add(indexfield);
                    }else if (field.Contains(".category-item"))
                    {
                        BaseField objField = new BaseField() { Name = field, Type = ZenlatroFieldType.Text };
                        reorderFields.Add(objField);
                    }
                }

                // Except yields the fields not yet placed, each distinct field once.
                var remainingFields = fields.Except(reorderFields);
                foreach (var remainingField in remainingFields)
                {
                    reorderFields.Add(remainingField);
                }
                return reorderFields;
            }
            return fields;
        }

        /// <summary>
        /// <see cref="IInstructionService.GetList"/>
        /// </summary>
        /// <param name="criteria"></param>
        /// <returns></returns>
        public List<Instruction> GetList(CamlQueryCriteria criteria)
        {
            return GetListForInstruction(criteria);
        }

        /// <summary>
        /// <see cref="IInstructionService.Delete"/>
        /// </summary>
        /// <param name="instructionName"></param>
        public void Delete(string instructionName)
        {
            var instructionList = AppSettings.ZenlatroIdsConfig;
           
            using (ClientContext c = GetClientContext())
            {
                var web = GetWeb(c, instructionList);
                var lists = web.Lists;
                var listsCol = c.LoadQuery(lists);
                web.Context.ExecuteQuery("InstructionService.Delete");

                var list = listsCol.FirstOrDefault(folder => folder.Title.Equals(instructionList, StringComparison.InvariantCultureIgnoreCase));

                ListItem item = ListServiceInstance.GetListItemByTitleFieldValuesAsText("", instructionName, list, c);

                if (item != null)
                {
                    var referenceList = item.FieldValuesAsText[InterChangeKeys.IdsReferencelist];
                    string[] refList = referenceList.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                    // Each referenced list that is found is deleted in its own ExecuteQuery, so
                    // lists removed before a later failure stay removed.
                    foreach (var refItem in refList)
                    {
                        var category = new InstructionCategory() { Category = refItem };

                        var subList = ListServiceInstance.GetListByTitle(category.Category, c);
                        if (subList != null)
                        {
                            subList.DeleteObject();
                            web.Context.ExecuteQuery("InstructionService.Delete(2)");
                        }
                    }
                   
                    // The record is deleted only after all of its referenced lists.
                    item.DeleteObject();
                    web.Context.ExecuteQuery("InstructionService.Delete(3)");
                    // The control app entry is looked up by the item id, which is how control
                    // apps are keyed. item.Id was loaded before the delete, so it can still be
                    // read afterwards.
                    var controlAppNode = ConfigurationServiceInstance.GetControlAppNode(item.Id.ToString());
                    if (controlAppNode != null)
                    {
                        // Removal is keyed by the node's name attribute, not by the id used to
                        // find the node.
                        ConfigurationServiceInstance.RemoveControlApp(controlAppNode.Attribute("name").Value);
                    }
                }
            }
        }

        /// <summary>
        /// <see cref="IInstructionService.CheckInstructionSet"/>
        /// </summary>
        /// <returns></returns>
        public string CheckInstructionSet()
        {
            var instructionListName = AppSettings.ZenlatroIdsConfig;
            // The key joins the prefix, the root's piped site and web ids, and the list name, so
            // each root and list name keeps its own flag.
            var cacheKey = InterChangeKeys.GetNoPrefix(InterChangeKeys.Prefix + "InstructionService.CheckInstructionSet", CoreUtility.GetPipedSiteIdWebIdForRoot(), instructionListName);
            var result = AppManager.Caching.Get<string>(cacheKey);

            lock (_checkInstructionSet)
            {
                // The read before the lock is superseded by this one; a caller that waited while
                // another call succeeded sees "true" here and returns at once.
                result = AppManager.Caching.Get<string>(cacheKey);
                if (result == "true")
                {
                    return "";
                }

                // A missing list returns an empty string except on the central site, where a
                // message is returned; nothing is cached, so the check repeats on the next call.
                if (!ContentTypeServiceInstance.DoesListExists(instructionListName))
                {
                    if (!CoreUtility.IsCentralSite())
                    {
                        return "";
                    }
                    else return @" List " + instructionListName + " does not exist";
                };

                try
                {
                    var query = new CamlQueryCriteria();
                    // A trial query for the first page of 1000 without a count; its result is
                    // discarded, and only whether it throws matters.
                    query.Paging = new Paging(1, 1000);
                    query.FetchCount = false;
                    GetList(query);
                }
                catch (SharePointException)
                {
                    // Placed before the general catch so this exception gets its own message.
                    return @"Sharepoint has logged you out, please login again";
                }
                catch (Exception ex)
                {
                    return @" List " + instructionListName + ": " + ex.Message;
                }
                // Cached only after the trial query succeeds; an empty return means the check
                // passed.
                AppManager.Caching.Add(cacheKey, "true");
            }
            return "";
        }

        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="overwriteIfSame">if the item name already exists; do not at all overwrite if this property is "false"</param>
        /// <param name="orderFields"></param>
        private void CreateInstructionListItem(string id, string name, bool overwriteIfSame, string orderFields)
        {
            var instructionList = AppSettings.ZenlatroIdsConfig;

            using (ClientContext c = GetClientContext())
            {
                var web = GetWeb(c, instructionList);
                var lists = web.Lists;
                var listsCol = c.LoadQuery(lists);
                web.Context.ExecuteQuery("InstructionService.CreateInstructionListItem");

                var list = listsCol.FirstOrDefault(folder => folder.Title.Equals(instructionList, StringComparison.InvariantCultureIgnoreCase));

                var fields = list.Fields;
                // The field collection is loaded before it is handed to ScanVulnerability.
                c.Load(fields);
                c.ExecuteQuery("InstructionService.CreateInstructionListItem(2)");

                ListItem item = ListServiceInstance.GetListItemByTitleFieldValuesAsText(id,name, list, c);

                if (item == null)
                {
                    //create
                    var itemCreateInfo = new ListItemCreationInformation();
                    var newItem = list.AddItem(itemCreateInfo);
                    newItem["Title"] = ScanVulnerability(name, "Title", fields);
                    newItem[InterChangeKeys.IdsReferencelist] = ScanVulnerability(name, InterChangeKeys.IdsReferencelist, fields);
                    newItem[InterChangeKeys.IdsOrderFields] = ScanVulnerability(orderFields, InterChangeKeys.IdsOrderFields, fields);
                    // The site id is read with false passed to GetCurrentSiteId.
                    newItem["SiteId"] = CoreUtility.GetCurrentSiteId(false);
                    newItem.Update();
                }
                else
                {
                    // Update
                    if (overwriteIfSame)
                    {
                        var exists = ListServiceInstance.GetListItemByTitleFieldValuesAsText("", name, list, c);

                        if (exists != null)
                        {
                            if (exists.Id != item.Id)
                            {
                                throw new AlreadyExistsException("An item with that name already exists");
                            }
                        }
                    }
                    else
                    {
                        throw new AlreadyExistsException("An item with that name already exists");
                    }

                    item["Title"] = ScanVulnerability(name, "Title", fields);
                    item[InterChangeKeys.IdsReferencelist] = ScanVulnerability(item.FieldValuesAsText[InterChangeKeys.IdsReferencelist], InterChangeKeys.IdsReferencelist, fields);
                    item[InterChangeKeys.IdsOrderFields] = ScanVulnerability(orderFields, InterChangeKeys.IdsOrderFields, fields);
                    item["SiteId"] = CoreUtility.GetCurrentSiteId(false);
                    item.Update();
                }

                // One round trip sends the create or the update; if an exception is thrown
                // earlier, nothing is written.
                web.Context.ExecuteQuery("InstructionService.CreateInstructionListItem(3)");
            }
        }
    }
}
