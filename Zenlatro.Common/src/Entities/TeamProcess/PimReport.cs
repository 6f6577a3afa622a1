using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    /// <summary>
    /// Report request and associated metadata
    /// </summary>
    public class PimReport : PimReportRequest, IValidatable
    {
        /// <summary>
        /// Holds the result of running a report request; Columns and Results line up by index.
        /// </summary>
        public PimReport() { }
        /// <summary>
        /// Copy constructor
        /// </summary>
        public PimReport(PimReportRequest request) : base(request)
        {
        }

        /// <summary>
        /// The date this report was generated, empty until generated
        /// </summary>
        public DateTime RunDate { get; set; }
        /// <summary>
        /// The TableQuery or SQL executed for this report, only for super users
        /// </summary>
        [JsonIgnore]
        public string Sql { get; set; }
        /// <summary>
        /// Column headers
        /// </summary>
        public List<string> ResultColumns;
        /// <summary>
        /// Rows for Columns
        /// </summary>
        public List<List<object>> Results;
    }
}
