/*
 * Describes one form definition: its id and site, name and description, field order, hidden flag,
 * and categories of fields. It also keeps several settings as strings, including definition,
 * postback, restrictions, button text, workflow, reference list and column order. ItemsCount holds
 * a number of entries. SelectedCategories holds chosen taxonomy terms and stays null until set.
 */
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Entities.Item;

namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    [Serializable]
    public class FormItem
    {
        public string Id { get; set; }
        public string SiteId { get; set; }
        public string Name { get; set; }
        public string OrderFields { get; set; }
        public bool IsHidden { get; set; }
        public List<FormCategory> CategoryList { get; set; }
        public string Description { get; set; }
        public string CreatedDate { get; set; }
        public string FormDefinition { get; set; }
        public int ItemsCount { get; set; }
        public string Postback { get; set; }
        public string FormRestrictions { get; set; }
        public string ActionButtonText { get; set; }
        public string Workflow { get; set; }
        public string ReferenceList { get; set; }
        public string ReferenceListId { get; set; }
        public string ColumnOrder { get; set; }
        public SelectedTaxonomyNodes SelectedCategories { get; set; }
    }
}
