/*
 * Reads instruction entries from the list named by AppSettings.ZenlatroIdsConfig. It builds a CAML
 * view from the caller's criteria, fetches enough rows to reach the requested page, drops the rows
 * of earlier pages on the client, and maps each remaining row's text values into an Instruction
 * whose category list comes from splitting a multi-line field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Zenlatro.Common;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities.Instructions;

namespace Zenlatro.Interchange.Services
{
    public abstract partial class BaseService
    {
        /// <summary>
        /// The instructions recorded in the instructions list (ZenlatroIdsConfig) on the page the
        /// criteria ask for, each with its category lists (one per line of its reference list).
        /// </summary>
        protected List<Instruction> GetListForInstruction(CamlQueryCriteria criteria)
        {
            // The same setting serves as the list title and as the hint GetWeb uses to pick the
            // web.
            var instructionList = AppSettings.ZenlatroIdsConfig;
            using (ClientContext ctx = GetClientContext())
            {
                var list = GetWeb(ctx, instructionList).Lists.GetByTitle(instructionList);
                // The caller's criteria object is changed in place, so its ListName points at the
                // instructions list afterwards.
                criteria.ListName = instructionList;
                // All rows up to the end of the requested page are fetched. Example: PageSize 20
                // and PageIndex 3 give a row limit of 60; without paging the limit is 1000.
                var rowLimit = criteria.Paging == null ? 1000 : criteria.Paging.PageSize * criteria.Paging.PageIndex;
                var items = list.GetItems(new CamlQuery { ViewXml = CamlQueryRequestBuilder.Build(criteria, rowLimit).QueryText });
                // Only the ids and the text form of each field are loaded, so lookup, user and
                // date values arrive as display text.
                ctx.Load(items, col => col.Include(i => i.Id, i => i.FieldValuesAsText));
                ctx.ExecuteQuery("BaseService.GetListForInstruction");
                // Skips the rows of earlier pages. In the example above it skips 40 rows and keeps
                // up to 20.
                var page = criteria.Paging == null ? items.ToList() : items.Skip(criteria.Paging.PageSize * (criteria.Paging.PageIndex - 1)).ToList();
                // The reference list is split on CRLF and on bare LF, blank lines are dropped and
                // each name is trimmed, so "A\r\n\r\nB " gives the categories A and B.
                return page.Select(item => new Instruction
                {
                    Id = item.Id.ToString(),
                    Name = item.FieldValuesAsText["Title"],
                    OrderFields = item.FieldValuesAsText[InterChangeKeys.IdsOrderFields],
                    CategoryList = (item.FieldValuesAsText[InterChangeKeys.IdsReferencelist] ?? "")
                        .Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(category => new InstructionCategory { Category = category.Trim() }).ToList()
                }).ToList();
            }
        }
    }
}
