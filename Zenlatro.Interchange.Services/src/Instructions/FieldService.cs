using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Zenlatro.Interchange.Core.Entities.Instructions;

namespace Zenlatro.Interchange.Services.Instructions
{
    /// <summary>
    /// The columns an instruction (form) adds to its category lists: the columns of the
    /// "Zenlatro Custom Columns" group.
    /// </summary>
    public class FieldService
    {
        private const string ColumnGroup = "Zenlatro Custom Columns";

        /// <summary>Adds the column to the list unless a column of that name is there already.</summary>
        public void CreateListColumn(SiteColumnCreationInfo column, List list, ClientContext ctx)
        {
            var fields = list.Fields;
            ctx.Load(fields);
            ctx.ExecuteQuery("FieldService.CreateListColumn");
            if (fields.Any(f => f.InternalName.Equals(column.Name, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            fields.AddFieldAsXml(column.GetSchema(), true, AddFieldOptions.AddFieldInternalNameHint);
            ctx.ExecuteQuery("FieldService.CreateListColumn(2)");
        }

        /// <summary>The instruction's columns of the list, as fields.</summary>
        public List<BaseField> GetAllFieldsInTheList(List list, ClientContext ctx)
        {
            return InstructionColumns(list, ctx).Select(f => new BaseField
            {
                Name = f.Title,
                Type = Enum.TryParse(f.TypeAsString, out ZenlatroFieldType type) ? type : ZenlatroFieldType.Text,
                Required = f.Required,
                IsHidden = f.Hidden
            }).ToList();
        }

        /// <summary>
        /// Removes the instruction's columns that the field list no longer holds, and those named
        /// as deleted.
        /// </summary>
        public void RemoveAnyFieldThatNeedsToBeRemoved(List list, List<BaseField> fieldList, ClientContext ctx, List<string> deletedFields)
        {
            var keep = new HashSet<string>((fieldList ?? new List<BaseField>()).Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            Remove(InstructionColumns(list, ctx).Where(f => !keep.Contains(f.Title) || deletedFields.Contains(f.Title, StringComparer.OrdinalIgnoreCase)), ctx);
        }

        /// <summary>Removes the instruction's columns named as deleted.</summary>
        public void RemoveDeletedFields(List list, ClientContext ctx, List<string> deletedFields)
        {
            Remove(InstructionColumns(list, ctx).Where(f => deletedFields.Contains(f.Title, StringComparer.OrdinalIgnoreCase)), ctx);
        }

        private static List<Field> InstructionColumns(List list, ClientContext ctx)
        {
            var fields = list.Fields;
            ctx.Load(fields);
            ctx.ExecuteQuery("FieldService.InstructionColumns");
            return fields.Where(f => f.Group == ColumnGroup).ToList();
        }

        private static void Remove(IEnumerable<Field> fields, ClientContext ctx)
        {
            foreach (var field in fields.ToList())
            {
                field.DeleteObject();
            }
            ctx.ExecuteQuery("FieldService.Remove");
        }
    }
}
