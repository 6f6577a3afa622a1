/*
 * Link entry to a form: site name and id, form id and name, and a value string.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    [Serializable]
    public class QuickLinkFormView
    {
        public string SiteName { get; set; }
        public string Id { get; set; }
        public string FormName { get; set; }
        public string Value { get; set; }
        public string SiteId { get; set; }
    }
}
