using System;
using System.Collections.Generic;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Search
{
    /// <summary>
    /// Search connector settings for one content source. Items sort by Name.
    /// </summary>
    public class ExternalSearchConnector : IValidatable, IComparable<ExternalSearchConnector>
    {
        #region Constructors
        /// <summary>
        /// Create a new empty ExternalSearchConnector
        /// Useful for of JSON creation and deserialization
        /// </summary>
        public ExternalSearchConnector()
        { }

        /// <summary>
        /// Create a ExternalSearchConnector object and initialize it from the src object
        /// </summary>
        /// <param name="src"></param>
        public ExternalSearchConnector(ExternalSearchConnector src)
        {
            // Shallow copy: SelectFields and ModifiedBy stay shared with src, so changing them
            // through either object changes both.
            Name = src.Name;
            ContentSource = src.ContentSource;
            SelectFields = src.SelectFields;
            ModifiedBy = src.ModifiedBy;
            ModifiedOn = src.ModifiedOn;
        }
        #endregion Constructors

        public string Name { get; set; }

        public string ContentSource { get; set; }

        /// <summary>
        /// A SortedSet keeps field names unique and ordered.
        /// </summary>
        public SortedSet<string> SelectFields { get; set; } = new SortedSet<string>();

        public UserId ModifiedBy { get; set; }

        /// <summary>
        /// Defaults to the time the object was built, in UTC, so a fresh instance passes the
        /// ModifiedOn check.
        /// </summary>
        public DateTime ModifiedOn { get; set; } = DateTime.UtcNow;

        #region IComparable<ExternalSearchConnector>

        /// <summary>
        /// Same ordering as the view mapping: a null other sorts after this one, and a null Name
        /// sorts first.
        /// </summary>
        public int CompareTo(ExternalSearchConnector other)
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

            r.CheckRequired(prefix + "Name", Name);
            r.CheckRequired(prefix + "ContentSource", ContentSource);
            r.CheckRequired(prefix + "SelectFields", SelectFields);
            // Only DateTime.MinValue fails, which is the value a default or an unset deserialized
            // date would have.
            r.CheckIsTrue((ModifiedOn > DateTime.MinValue), prefix + "ModifiedOn", "must be a valid date/time");
            // ModifiedBy is validated in depth only when it is present, so a null value never
            // reaches Validate.
            if (r.CheckRequired(prefix + "ModifiedBy", ModifiedBy))
                r.AddValidationResult(ModifiedBy.Validate(prefix + "ModifiedBy"));
            return r;
        }

        #endregion
    }
}
