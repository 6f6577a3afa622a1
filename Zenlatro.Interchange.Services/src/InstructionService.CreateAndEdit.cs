/*
 * Creating or editing an instruction first writes its record through CreateInstructionListItem,
 * then, when lists are wanted, makes one list per category and adds the category's fields to it as
 * columns. Editing changes the lists only when updateSpList is set, and only then are old columns
 * removed before the current ones are added. Each save opens one client context, shares it across
 * all categories and disposes it at the end.
 */
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using Zenlatro.Interchange.Core.Entities.Instructions;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Services.Instructions;

namespace Zenlatro.Interchange.Services
{
    public partial class InstructionService
    {
        /// <summary>
        /// Records the instruction (refused when one of that name exists) and creates its category
        /// list with the instruction's columns.
        /// </summary>
        public void CreateInstruction(Instruction instruction, bool isHidden, string orderFields)
        {
            // The record is written before any list, so if list creation throws afterwards the
            // record already exists.
            CreateInstructionListItem("", instruction.Name, false, orderFields);
            SaveCategoryLists(instruction, isHidden, false);
        }

        /// <summary>
        /// Updates the instruction's record (it may be renamed, but not onto another instruction's
        /// name); with updateSpList its category lists are brought in line with its fields.
        /// </summary>
        public void EditInstruction(Instruction instruction, bool updateSpList, bool isHidden, string orderFields)
        {
            CreateInstructionListItem(instruction.Id, instruction.Name, true, orderFields);
            if (updateSpList)
            {
                SaveCategoryLists(instruction, isHidden, true);
            }
        }

        private void SaveCategoryLists(Instruction instruction, bool isHidden, bool removeOldColumns)
        {
            var fieldService = new FieldService();
            using (ClientContext ctx = GetClientContext())
            {
                // A null category list creates no lists.
                foreach (var category in instruction.CategoryList ?? new List<InstructionCategory>())
                {
                    ListServiceInstance.CreateOrUpdateList(new ListCreationInfo
                    {
                        Title = category.Category,
                        Description = category.Category,
                        ListTemplate = Zenlatro.Interchange.Core.Enums.ListTemplateType.GenericList,
                        QuickLaunch = QuickLaunchOptions.Off,
                        Hidden = isHidden
                    }, category.Category, ctx);
                    // The list is read back by title after create-or-update, so columns go onto
                    // the list as it now stands, new or existing.
                    var list = ListServiceInstance.GetListByTitle(category.Category, ctx);
                    if (removeOldColumns)
                    {
                        // Old columns are removed before new ones are added.
                        fieldService.RemoveAnyFieldThatNeedsToBeRemoved(list, category.FieldList, ctx, new List<string>());
                    }
                    // A null field list adds no columns.
                    foreach (var field in category.FieldList ?? new List<BaseField>())
                    {
                        fieldService.CreateListColumn(SiteColumnCreationInfo.CreateListColumnInfo(field), list, ctx);
                    }
                }
            }
        }
    }
}
