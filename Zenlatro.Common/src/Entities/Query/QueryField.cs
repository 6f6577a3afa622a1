using System;
namespace Zenlatro.Common.Entities.Query
{
    public class QueryField
    {
        /// <summary>
        /// QuerField name as specified in the query panel, example: "Category"
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Specified DataType e.g: Single line text, Number, Choice, Number
        /// </summary>
        public string DataType { get; set; }
        /// <summary>
        /// Specific query value, example : "10.25","New Hires", "True".
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// Visible indicates whether the query field should be visible in the querypanel or not.
        /// if Visible = false , query field can accompany a default value
        /// </summary>
        public bool Visible { get; set; }

        /// <summary>
        /// DisplayName indicates the name to be displayed on the Query panel instead of Name in the UI. If Empty, Name is displayed
        /// </summary>
        public string DisplayName { get => string.IsNullOrEmpty(_displayname) ? Name : _displayname; set => _displayname = value; }

        /// <summary>
        /// An empty or null display name falls back to Name.
        /// </summary>
        private string _displayname = string.Empty;
    }
}
