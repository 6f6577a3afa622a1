using System.Collections.Generic;
using System.Linq;
using System;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Search
{
    /// <summary>
    /// Search Configurations
    /// </summary>
    public class SearchConfigurations : IValidatable
    {
        /// <summary>
        /// All collections start empty so that Validate can loop over them without a null check. A
        /// deserialized null would still throw.
        /// </summary>
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();

        public Dictionary<string, object> DepartmentProperties { get; set; } = new Dictionary<string, object>();

        public List<ExternalSearchConnector> Connectors { get; set; } = new List<ExternalSearchConnector>();

        public List<ContentTypeViewMapping> ContentTypeViewMappings { get; set; } = new List<ContentTypeViewMapping>();

        #region Constructors
        /// <summary>
        /// Create a new Empty SearchConfigurations
        /// </summary>
        public SearchConfigurations()
        { }

        /// <summary>
        /// Create a new SearchConfigurations object and initialize it from the src object
        /// </summary>
        /// <param name="src">SearchConfigurations</param>
        public SearchConfigurations(SearchConfigurations src)
        {
            // Shallow copy: the collections are shared with src, not copied.
            Properties = src.Properties;
            DepartmentProperties = src.DepartmentProperties;
            Connectors = src.Connectors;
            ContentTypeViewMappings = src.ContentTypeViewMappings;
        }
        #endregion Constructors

        #region IValidatable

        /// <summary>
        /// Check if object is valid
        /// </summary>
        /// <param name="prefix">Prefix added to each failure message field name to allow context aware validation exceptions</param>
        /// <returns></returns>
        public ValidationResponse Validate(string prefix = "")
        {
            var r = new ValidationResponse(); // Return value

            // The prefix passed to Validate is ignored here; children always report under
            // "Connectors" or "ContentTypeViewMappings". For mappings this gives names like
            // "ContentTypeViewMappings.Name".
            foreach (var conn in Connectors)
                r.AddValidationResult(conn.Validate("Connectors"));

            foreach (var viewConfig in ContentTypeViewMappings)
                r.AddValidationResult(viewConfig.Validate("ContentTypeViewMappings"));

            r.AddValidationResult(CheckDuplicateContentTypes(ContentTypeViewMappings));

            return r;
        }

        /// <summary>
        /// Content types are compared after trimming and ignoring case, so " News" and "news" count
        /// as duplicates. Null content types group together, so two mappings without one also count
        /// as duplicates.
        /// </summary>
        private ValidationResponse CheckDuplicateContentTypes(List<ContentTypeViewMapping> contentTypeViewMappings)
        {
            bool hasDuplicatesInSource = contentTypeViewMappings
                .GroupBy(m => m.ContentType?.Trim(), StringComparer.OrdinalIgnoreCase)
                .Any(g => g.Count() > 1);

            var response = new ValidationResponse();
            response.CheckIsFalse(hasDuplicatesInSource, "ContentType", "must be unique across the View mappings.");

            return response;
        }
        #endregion
    }
}
