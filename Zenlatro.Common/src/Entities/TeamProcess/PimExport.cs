/*
 * Holds the state of a tabular export for one user: file name, content type, columns, generated
 * contents and paging progress. The copy constructor copies a source field by field. Validate
 * requires user, content type, file name and columns, and assigns a fresh GUID id when none is
 * set. WereResultsCapped reports whether fetching reached the row limit.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class PimExport : IValidatable
    {
        public PimExport()
        {
        }

        public PimExport(PimExport src)
        {
            // A null source leaves the defaults in place, such as MaxRows of 5000.
            if (src == null)
            {
                return;
            }

            this.Id = src.Id;
            this.UserId = src.UserId;
            this.ContentType = src.ContentType;
            this.FileName = src.FileName;
            this.IsCompleted = src.IsCompleted;
            this.Contents = src.Contents;
            this.Pages = src.Pages;
            this.FetchedRows = src.FetchedRows;
            this.MaxRows = src.MaxRows;

            // The list object itself is shared with the source, not cloned.
            this.ColumnNames = src.ColumnNames;
        }

        public string Id { get; set; }
        public string UserId { get; set; }
        public string ContentType { get; set; }
        public string FileName { get; set; }
        public bool IsCompleted { get; set; }
        public int MaxRows { get; set; } = 5000;

        public List<string> ColumnNames { get; set; }

        /// <summary>
        /// Newtonsoft JSON skips this property, so the export body is not serialized with the
        /// metadata.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string Contents { get; set; }

        public int Pages { get; set; }
        public int FetchedRows { get; set; }
        public string Error { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();

            vr.CheckRequired(nameof(UserId), UserId);
            vr.CheckRequired(nameof(ContentType), ContentType);
            vr.CheckRequired(nameof(FileName), FileName);
            vr.CheckRequired(nameof(ColumnNames), ColumnNames);

            if (Validator.IsNullOrEmpty(Id, false))
            {
                Id = System.Guid.NewGuid().ToString();
            }

            return vr;
        }

        public bool WereResultsCapped()
        {
            // With the default MaxRows of 5000, a FetchedRows of 5000 or more counts as capped.
            return FetchedRows >= MaxRows;
        }

        public override string ToString()
        {
            return "Export " + FileName;
        }
    }
}
