using System;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Search
{
    /// <summary>
    /// Ties a content type to its compact and advanced view paths. Items sort by Name.
    /// </summary>
    public class ContentTypeViewMapping : IValidatable, IComparable<ContentTypeViewMapping>
    {
        public string Name { get; set; }

        public string ContentType { get; set; }

        public string CompactViewPath { get; set; }

        public string AdvancedViewPath { get; set; }

        #region IComparable<ContentTypeViewMapping>

        /// <summary>
        /// A null other sorts first. A null Name sorts before everything, even another null Name,
        /// so two null names never compare as equal. Otherwise Name.CompareTo is used, which is
        /// culture-sensitive.
        /// </summary>
        public int CompareTo(ContentTypeViewMapping other)
        {
            if (other == null)
                return 1; // This object is greater
            if (Name == null)
                return -1; // The other object is greater
            return Name.CompareTo(other.Name);
        }

        #endregion

        #region IValidatable

        /// <summary>
        /// Check if object is valid
        /// </summary>
        /// <param name="prefix">Prefix added to each failure message field name to allow context aware validation exceptions</param>
        /// <returns></returns>
        public ValidationResponse Validate(string prefix = "")
        {
            var r = new ValidationResponse();   // Return Value
            // A dot is added after the prefix here, unlike the other validators, so the field is
            // reported as "Prefix.Name".
            r.CheckRequired(prefix+".Name", Name);
            r.CheckRequired(prefix + ".ContentType", ContentType);
            return r;
        }

        #endregion
    }
}
