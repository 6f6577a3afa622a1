using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class PimReportRequest : IValidatable
    {
        #region Supporte Report Parameter Columns
        /// <summary>
        /// Report Column to filter process instance status
        /// </summary>
        public const string ColInstanceStatus = "Status";
        /// <summary>
        /// Report Column to filter workflow task
        /// </summary>
        public const string ColTaskId = "TaskId";
        /// <summary>
        /// Report Column to filter user/group id assigned to workflow task
        /// </summary>
        public const string ColAssigneeId = "AssigneeId";
        /// <summary>
        /// Report Column to filter role id assigned to workflow task
        /// </summary>
        public const string ColRoleId = "RoleId";
        /// <summary>
        /// Report Column to filter a single process property name
        /// </summary>
        public const string ColPropertyName = "Key";
        /// <summary>
        /// Report Column to filter the instance owner id of the workflow instance
        /// </summary>
        public const string ColInstanceOwnerId = "InstanceOwnerId";
        /// <summary>
        /// Report Column to filter on the location/page the instance was created
        /// </summary>
        public const string ColCurrentSiteIdWebId = "CurrentSiteIdWebId";
        /// <summary>
        /// Report Column to filter the creator id of the workflow instance
        /// </summary>
        public const string ColCreatedById = "CreatedById";
        /// <summary>
        /// Report Column to filter to process properties in JSON format [{"Name":"", "Value":""},{}]
        /// </summary>
        public const string ColQueryProperties = "QueryProperties";
        /// <summary>
        /// Report Columns to filter multiple process property names
        /// </summary>
        public const string ColPropertyNames = @"PropertyNames";
        /// <summary>
        /// Report Column used to specify the result set artificial page index, starting at 1
        /// </summary>
        public const string ColPageIndex = "PageIndex";
        /// <summary>
        /// Report Column used to specify the result set artificial page size, must be 1 or greater
        /// </summary>
        public const string ColPageSize = "PageSize";
        /// <summary>
        /// Report Column used to specify the caching column, defaults to ColQueryProperties
        /// </summary>
        public const string ColColumnName = "Column";
        /// <summary>
        /// Report Column to specify order by
        /// </summary>
        public const string ColOrderBy = "OrderBy";
        #endregion
        /// <summary>
        /// Delimiter between property values
        /// </summary>
        public const char PropertyValuesDelimiter = ',';
        /// <summary>
        /// Delimiter between property name and values
        /// </summary>
        public const char PropertyNameValueDelimiter = ':';
        /// <summary>
        /// Delimiter between property names
        /// </summary>
        public const char PropertyNamesDelimiter = ',';
        /// <summary>
        /// Filter on the process instance created datetime, unsupported by all reports
        /// </summary>
        public const string CreatedDateCol = "CreatedDate";
        /// <summary>
        /// Filter on the process instance closed datetime, unsupported by all reports
        /// </summary>
        public const string ClosedDateCol = "ClosedDate";
        /// <summary>
        /// Report for Completed Process Instance Workflow Performance
        /// </summary>
        public const string ProcessWorkflowPerformanceReportType = "PWPR";
        /// <summary>
        /// Report for Completed Process Instance Workflow Performance by Assignee
        /// </summary>
        public const string ProcessAssigneeWorkflowPerformanceReportType = "PAWPR";
        /// <summary>
        /// Report for Completed Process Instance Workflow Performance by Role
        /// </summary>
        public const string ProcessRoleWorkflowPerformanceReportType = "PRWPR";
        /// <summary>
        /// Report for Completed Process Instance Choice Property Value Usage
        /// </summary>
        public const string ProcessChoicePropertyUsageReportType = "PCVUR";
        /// <summary>
        /// Report for Completed Process Instance Property Values
        /// </summary>
        public const string ProcessPropertyValuesReportType = "PPVR";
        /// <summary>
        /// Report for Completed Process Instance Unique Values
        /// </summary>
        public const string ProcessPropertyUniqueValuesReportType = "PPUVR";
        /// <summary>
        /// Report for Completed Process Instance Multiple Property Values
        /// </summary>
        public const string ProcessPropertiesValuesReportType = "PPSVR";
        /// <summary>
        /// Report for Completed Process Instance Choice Weights
        /// </summary>
        public const string ProcessChoiceScoreReportType = "PCSR";
        /// <summary>
        /// Report for Completed Process Instance Choice Weight Changes
        /// </summary>
        public const string ProcessChoiceScoreChangeReportType = "PCSCR";
        /// <summary>
        /// Report for Completed Process Instance Counts
        /// </summary>
        public const string ProcessCountReportType = "PCR";

        /// <summary>
        /// Accepts one or more column names of letters, digits, '_' or '.', each optionally
        /// followed by ASC or DESC and separated by commas, e.g. "ClosedDate ASC, TaskId". Anything
        /// else, such as brackets, quotes or semicolons, fails the match so BuildOrderBy falls back
        /// to its default.
        /// </summary>
        private static readonly Regex OrderByPattern = new Regex(@"^[A-Za-z0-9_.]+(\s+(ASC|DESC))?(\s*,\s*[A-Za-z0-9_.]+(\s+(ASC|DESC))?)*$", RegexOptions.IgnoreCase);

        #region Common Request Parameters
        /// <summary>
        /// The report type for this request, determines the other filters and prameter requirements
        /// </summary>
        public string ReportType { get; set; }
        /// <summary>
        /// Title for this report request
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// The process ID
        /// </summary>
        public string ProcessId { get; set; }
        /// <summary>
        /// Optionally filter on the status of process instances
        /// </summary>
        public ProcessInstanceStatus? InstanceStatus { get; set; }
        /// <summary>
        /// Filter on the process instance created or closed datetime (DateCol) occurring on or after this UTC datetime - may be null
        /// </summary>
        public string DateFromUtc { get; set; }
        /// <summary>
        /// Filter on the process instance created or closed datetime (DateCol) occurring on or before this UTC datetime
        /// </summary>
        public string DateToUtc { get; set; }
        /// <summary>
        /// Only include process instances owned by this identity
        /// </summary>
        public bool IsInstanceOwner { get; set; }
        /// <summary>
        /// Report name/value pair filters
        /// </summary>
        public Dictionary<string, string> OptionalFilter { get; set; }
        /// <summary>
        /// Number of minutes to cache this request if UseCache is true
        /// </summary>
        public int CacheTimeInMinutes { get; set; }
        /// <summary>
        /// Whether to use cached report result queries
        /// </summary>
        public bool UseCache { get; set; }
        #endregion
        /// <summary>
        /// The report column used as the date filter for DateFromUtc and DateToUtc, defaults to ClosedDateCol
        /// </summary>
        public string DateCol { get; set; } = ClosedDateCol;

        /// <summary>
        /// Constructor
        /// </summary>
        public PimReportRequest() { }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public PimReportRequest(PimReportRequest copy)
        {
            // Copies every request field except those of derived types; PimReport relies on this
            // constructor to start from a request.
            ReportType = copy.ReportType;
            Title = copy.Title;
            ProcessId = copy.ProcessId;
            InstanceStatus = copy.InstanceStatus;
            DateCol = copy.DateCol;
            DateFromUtc = copy.DateFromUtc;
            DateToUtc = copy.DateToUtc;
            // The filter dictionary is copied rather than shared, because Validate rewrites
            // OptionalFilter entries and the copy must not change the source request.
            OptionalFilter = copy.OptionalFilter == null ? null : new Dictionary<string, string>(copy.OptionalFilter);
            IsInstanceOwner = copy.IsInstanceOwner;
            CacheTimeInMinutes = copy.CacheTimeInMinutes;
            UseCache = copy.UseCache;
        }

        /// <summary>
        /// Indicate whether this is any type of workflow performance report
        /// </summary>
        public bool IsWorkflowReport => IsPerformanceWorkflowReport || IsAssigneeWorkflowReport || IsRoleWorkflowReport;
        /// <summary>
        /// Indicate whether this is a workflow performance report
        /// </summary>
        public bool IsPerformanceWorkflowReport => ReportType == ProcessWorkflowPerformanceReportType;
        /// <summary>
        /// Indicate whether this is a workflow assignee performance report
        /// </summary>
        public bool IsAssigneeWorkflowReport => ReportType == ProcessAssigneeWorkflowPerformanceReportType;
        /// <summary>
        /// Indicate whether this is a workflow role performance report
        /// </summary>
        public bool IsRoleWorkflowReport => ReportType == ProcessRoleWorkflowPerformanceReportType;
        /// <summary>
        /// Indicate whether this is a process property report
        /// </summary>
        public bool IsChoicePropertyReport => ReportType == ProcessChoicePropertyUsageReportType;
        /// <summary>
        /// Indicate whether this is a multiple property values report
        /// </summary>
        public bool IsPropertyValuesReport => ReportType == ProcessPropertyValuesReportType;
        /// <summary>
        /// Indicate whether this is a single property unique value report
        /// </summary>
        public bool IsPropertyUniqueValuesReport => ReportType == ProcessPropertyUniqueValuesReportType;
        /// <summary>
        /// Indicate whether this is a multiple property values report
        /// </summary>
        public bool IsPropertiesValuesReport => ReportType == ProcessPropertiesValuesReportType;
        /// <summary>
        /// Indicate whether this is a process score report
        /// </summary>
        public bool IsScoreReport => ReportType == ProcessChoiceScoreReportType;
        /// <summary>
        /// Indicate whether this is a process score change report
        /// </summary>
        public bool IsScoreChangeReport => ReportType == ProcessChoiceScoreChangeReportType;
        /// <summary>
        /// Indicate whether this is a process counts report
        /// </summary>
        public bool IsCountReport => ReportType == ProcessCountReportType;

        /// <summary>
        /// Validate a process report request
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            // Validate also normalises the request: it may rewrite OptionalFilter, set Title,
            // extend DateToUtc and replace a null OptionalFilter, so run it before hashing or
            // building queries.
            ValidationResponse result = new();
            result.CheckRequired("ProcessId", ProcessId);
            if (result.CheckRequired("ReportType", ReportType))
            {
                // Each report type maps to one of the static templates below; the template's
                // OptionalFilter keys are the only filter columns that request type accepts.
                PimReportRequest supportedReport = null;
                if (IsPerformanceWorkflowReport)
                {
                    supportedReport = ProcessWorkflowPerformanceReport;
                }
                else if (IsAssigneeWorkflowReport)
                {
                    supportedReport = ProcessAssigneeWorkflowPerformanceReport;
                }
                else if (IsRoleWorkflowReport)
                {
                    supportedReport = ProcessRoleWorkflowPerformanceReport;
                }
                else if (IsChoicePropertyReport)
                {
                    supportedReport = ProcessChoicePropertyUsageReport;
                }
                else if (IsPropertyValuesReport)
                {
                    supportedReport = ProcessPropertyValuesReport;
                }
                else if (IsPropertyUniqueValuesReport)
                {
                    supportedReport = ProcessPropertyUniqueValuesReport;
                }
                else if (IsPropertiesValuesReport)
                {
                    supportedReport = ProcessPropertiesValuesReport;
                }
                else if (IsScoreReport)
                {
                    supportedReport = ProcessChoiceScoreReport;
                }
                else if (IsScoreChangeReport)
                {
                    supportedReport = ProcessChoiceScoreChangeReport;
                }
                else if (IsCountReport)
                {
                    supportedReport = ProcessCountReport;
                }
                // Later checks dereference supportedReport, so they run only when the report type
                // was recognised.
                if (result.CheckIsTrue(supportedReport != null, "ReportType", ReportType + " is not a supported report type"))
                {
                    if (!Validator.IsNullOrEmpty(OptionalFilter))
                    {
                        // validate OptionalFilter against supported columns of the report
                        foreach (string column in OptionalFilter.Keys)
                        {
                            // Filter keys are matched exactly against the template keys, so column
                            // names are case sensitive here.
                            result.CheckIsTrue(supportedReport.OptionalFilter.ContainsKey(column), column, "unsupported filter");
                        }
                        // convert single property name syntax into multiple property values, optionally removing option filter property name
                        var pvs = BuildQueryPropertyValues();
                        // Property names are upper-cased by BuildQueryPropertyValues, so "KEY"
                        // catches a query property named Key in any case, the same name as
                        // ColPropertyName. For "Color:red,Color:blue,Key:Size" the result is Key =
                        // "Size" and QueryProperties = [{Name:"COLOR", Value:"red"},{Name:"COLOR",
                        // Value:"blue"}].
                        if (pvs.TryGetValue("KEY", out ISet<string> propValues))
                        {
                            pvs.Remove("KEY");
                            // Only a single Key value is moved into the ColPropertyName filter;
                            // with several values none of them is kept.
                            if (propValues != null && propValues.Count == 1)
                            {
                                OptionalFilter[ColPropertyName] = propValues.First();
                            }
                            // Re-serialises what is left; if nothing is left the QueryProperties
                            // filter is removed entirely.
                            RestoreQueryPropertyValues(pvs);
                        }
                    }
                    // only closed instance statuses are supported
                    result.CheckIsTrue(!InstanceStatus.HasValue || InstanceStatus.Value == ProcessInstanceStatus.Completed || InstanceStatus.Value == ProcessInstanceStatus.Canceled, ColInstanceStatus, string.Format("{0} is not a supported closed instance status", InstanceStatus));
                    // determine date column
                    result.CheckIsTrue(ClosedDateCol == DateCol || CreatedDateCol == DateCol, "DateCol", "unsupported date column");
                    // set a default title
                    if (Validator.IsNullOrEmpty(Title))
                    {
                        // A request without a title takes the template title, e.g. "Process
                        // Counts" for the count report.
                        Title = supportedReport.Title;
                    }
                }
            }
            // adjust ISO date to the last moment of the day, so to be inclusive
            if (!result.IsError() && !string.IsNullOrEmpty(DateToUtc) && DateToUtc.Length == 10)
            {
                // A date-only value of 10 characters (yyyy-MM-dd) is extended to the last tick of
                // that day in UTC, so an on-or-before filter includes the whole day. Longer values
                // are left as given.
                DateToUtc += "T23:59:59.9999999Z";
            }
            // Validate will remove optional filter property name/values once converted into a property values list so need to re-add and make sure not null
            if (!result.IsError() && OptionalFilter == null)
            {
                // Callers can index OptionalFilter after a successful Validate without a null
                // check.
                OptionalFilter = new Dictionary<string, string>();
            }
            return result;
        }

        /// <summary>
        /// Determine whether report will do artificial paging if PageIndex filter specified
        /// </summary>
        public bool UsesPaging()
        {
            // Paging applies only when the PageIndex key is present, whatever its value; a null
            // filter means no paging.
            return OptionalFilter?.ContainsKey(ColPageIndex) ?? false;
        }

        /// <summary>
        /// Restore the QueryProperties optional filter from a hashset of property values
        /// </summary>
        /// <param name="pvs"></param>
        private void RestoreQueryPropertyValues(Dictionary<string, ISet<string>> pvs)
        {
            // The old QueryProperties entry is always dropped first so an empty pvs leaves no
            // stale filter behind.
            if (!Validator.IsNullOrEmpty(OptionalFilter))
            {
                OptionalFilter.Remove(ColQueryProperties);
            }
            if (!Validator.IsNullOrEmpty(pvs))
            {
                var sb = new StringBuilder("[");
                bool first = true;
                foreach (var pair in pvs)
                {
                    foreach (var val in pair.Value)
                    {
                        if (!first)
                        {
                            sb.Append(",");
                        }
                        else
                        {
                            first = false;
                        }
                        // Writes the JSON-list form that BuildQueryPropertyValues reads back;
                        // names are unquoted, which Json.NET accepts on read. Names come out
                        // upper-cased because they were upper-cased when parsed.
                        sb.Append(@"{Name:").Append(JsonConvert.ToString(pair.Key)).Append(@", Value:").Append(JsonConvert.ToString(val)).Append(@"}");
                    }
                }
                sb.Append("]");
                OptionalFilter[ColQueryProperties] = sb.ToString();
            }
        }

        /// <summary>
        /// Parse optional filter into a map of property name and comma delimited values
        /// </summary>
        public Dictionary<string, ISet<string>> BuildQueryPropertyValues()
        {
            // Result maps upper-cased property name to its distinct values; an absent or empty
            // QueryProperties filter yields an empty map.
            var pvs = new Dictionary<string, ISet<string>>();
            if (!Validator.IsNullOrEmpty(OptionalFilter) && OptionalFilter.TryGetValue(ColQueryProperties, out string propValueString))
            {
                propValueString = propValueString.Trim();
                // Two input forms are accepted: a JSON list of Name/Value objects, or
                // "name:value,name:value" text.
                if (propValueString.StartsWith("["))
                { // list of json
                    List<NameValue> json = JsonConvert.DeserializeObject<List<NameValue>>(propValueString);
                    foreach (var nv in json)
                    {
                        // Names are upper-cased so the same property in different case collects
                        // into one set; values keep their case.
                        string name = nv.Name.ToUpper();
                        if (pvs.TryGetValue(name, out ISet<string> values))
                        {
                            values.Add(nv.Value);
                        }
                        else
                        {
                            pvs.Add(name, new HashSet<string> { nv.Value });
                        }
                    }
                }
                else
                {
                    // In the text form values cannot contain ',' or ':' because both are
                    // delimiters; e.g. "Color:red,Size" gives only COLOR = {red}.
                    string[] propValuesPairs = propValueString.Split(PropertyValuesDelimiter);
                    foreach (var pair in propValuesPairs)
                    {
                        string[] keyValues = pair.Split(PropertyNameValueDelimiter);
                        // Pairs without exactly one ':' are skipped without error.
                        if (keyValues.Length == 2)
                        {
                            string name = keyValues[0].ToUpper();
                            string value = keyValues[1];
                            if (pvs.TryGetValue(name, out ISet<string> values))
                            {
                                values.Add(value);
                            }
                            else
                            {
                                pvs.Add(name, new HashSet<string> { value });
                            }
                        }
                    }
                }
            }
            return pvs;
        }

        /// <summary>
        /// Returns an ORDER BY clause taking the OrderBy filter if it matches OrderByPattern, else
        /// defaultOrderBy. The "c." prefix is added only before the first column, e.g. "ClosedDate
        /// ASC" gives " Order By c.ClosedDate ASC". defaultOrderBy is used unchecked.
        /// </summary>
        public string BuildOrderBy(string defaultOrderBy)
        {
            // A missing OrderBy filter and a null filter dictionary both fall back to
            // defaultOrderBy.
            string orderCol = (OptionalFilter != null && OptionalFilter.ContainsKey(ColOrderBy)) ? OptionalFilter[ColOrderBy] : defaultOrderBy;
            if (orderCol == null || !OrderByPattern.IsMatch(orderCol))
            {
                orderCol = defaultOrderBy;
            }
            return " Order By c." + orderCol;
        }


        /// <summary>
        /// Produce a unique hash of this report, ignoring Title
        /// </summary>
        public override int GetHashCode()
        {
            // Used as a cache key for report results, so every field that changes the result must
            // feed in; Title is left out on purpose because it does not change the data. unchecked
            // lets the multiply wrap instead of throwing on overflow.
            unchecked
            {
                int hash = 17;
                // ReportType must be non-null here; call after a successful Validate.
                hash = hash * 23 + ReportType.GetHashCode();
                if (!Validator.IsNullOrEmpty(ProcessId))
                {
                    hash = hash * 23 + ProcessId.GetHashCode();
                }
                if (!Validator.IsNullOrEmpty(DateCol))
                {
                    hash = hash * 23 + DateCol.GetHashCode();
                }
                if (!Validator.IsNullOrEmpty(DateFromUtc))
                {
                    hash = hash * 23 + DateFromUtc.GetHashCode();
                }
                if (!Validator.IsNullOrEmpty(DateToUtc))
                {
                    hash = hash * 23 + DateToUtc.GetHashCode();
                }
                if (InstanceStatus.HasValue)
                {
                    // The enum is folded in by its numeric value.
                    hash = hash * 23 + (Byte)InstanceStatus;
                }
                if (OptionalFilter != null)
                {
                    foreach (KeyValuePair<string, string> pair in OptionalFilter)
                    {
                        // Filters with empty values are skipped, so a filter set to "" hashes the
                        // same as one that is absent, matching the empty defaults in the
                        // templates.
                        if (!Validator.IsNullOrEmpty(pair.Value))
                        {
                            // Each pair is folded in after multiplying the running hash, so the
                            // result depends on the dictionary's enumeration order, not only on
                            // its contents.
                            hash = hash * 23 + pair.Key.GetHashCode() + pair.Value.GetHashCode();
                        }
                    }
                }
                return hash;
            }
        }

        /// <summary>
        /// Only the type and process are shown; filters and dates are left out.
        /// </summary>
        public override string ToString()
        {
            return "ReportType = " + ReportType + ", ProcessId = " + ProcessId;
        }

        /*
         * Supported Report Types
         */

        /// <summary>
        /// A report class having all optional request properties
        /// </summary>
        public static readonly PimReportRequest ProcessWorkflowPerformanceReport = new()
        {
            ReportType = ProcessWorkflowPerformanceReportType,
            Title = "Process Workflow Performance",
            OptionalFilter = new Dictionary<string, string>
            {
                { ColTaskId, "" },
                { ColInstanceOwnerId, "" },
                { ColCreatedById, "" },
                { ColCurrentSiteIdWebId, "" },
                { ColQueryProperties, "" }
            }
        };

        /// <summary>
        /// A report class having all optional request properties
        /// </summary>
        public static readonly PimReportRequest ProcessAssigneeWorkflowPerformanceReport = new()
        {
            ReportType = ProcessAssigneeWorkflowPerformanceReportType,
            Title = "Process Assignee Workflow Performance",
            OptionalFilter = new Dictionary<string, string>
            {
                { ColTaskId, "" },
                { ColAssigneeId, "" },
                { ColInstanceOwnerId, "" },
                { ColCreatedById, "" },
                { ColCurrentSiteIdWebId, "" },
                { ColQueryProperties, "" }
            }
        };

        /// <summary>
        /// A report class having all optional request properties
        /// </summary>
        public static readonly PimReportRequest ProcessRoleWorkflowPerformanceReport = new()
        {
            ReportType = ProcessRoleWorkflowPerformanceReportType,
            Title = "Process Role Workflow Performance",
            OptionalFilter = new Dictionary<string, string>
            {
                { ColRoleId, "" },
                { ColInstanceOwnerId, "" },
                { ColCreatedById, "" },
                { ColCurrentSiteIdWebId, "" },
                { ColQueryProperties, "" }
            }
        };

        /// <summary>
        /// A report class having all optional request properties
        /// </summary>
        public static readonly PimReportRequest ProcessChoicePropertyUsageReport = new()
        {
            ReportType = ProcessChoicePropertyUsageReportType,
            Title = "Process Choice Value Usage",
            InstanceStatus = ProcessInstanceStatus.Completed,
            OptionalFilter = new Dictionary<string, string>
            {
                { ColPropertyName, "" },
                { ColInstanceOwnerId, "" },
                { ColCreatedById, "" },
                { ColCurrentSiteIdWebId, "" },
                { ColQueryProperties, "" }
            }
        };

        /// <summary>
        /// A report class having all optional request properties
        /// </summary>
        public static readonly PimReportRequest ProcessPropertyValuesReport = new()
        {
            ReportType = ProcessPropertyValuesReportType,
            Title = "Process Property Values",
            InstanceStatus = ProcessInstanceStatus.Completed,
            CacheTimeInMinutes = 15,
            OptionalFilter = new Dictionary<string, string>
            {
                { ColPageIndex, "1" },// start on first page by default
                { ColPageSize, "20" },// 20 results per page by default
                { ColPropertyName, "" },
                { ColInstanceOwnerId, "" },
                { ColCreatedById, "" },
                { ColCurrentSiteIdWebId, "" },
                { ColQueryProperties, "" },
                { ColColumnName, ColQueryProperties },
                { ColOrderBy, ClosedDateCol + " ASC" }
            }
        };

        /// <summary>
        /// A report class having all optional request properties
        /// </summary>
        public static readonly PimReportRequest ProcessPropertyUniqueValuesReport = new()
        {
            ReportType = ProcessPropertyUniqueValuesReportType,
            Title = "Process Property Unique Values",
            InstanceStatus = ProcessInstanceStatus.Completed,
            CacheTimeInMinutes = 15,
            OptionalFilter = new Dictionary<string, string>
            {
                { ColPageIndex, "1" },// start on first page by default
                { ColPageSize, "20" },// 20 results per page by default
                { ColPropertyName, "" },
                { ColInstanceOwnerId, "" },
                { ColCreatedById, "" },
                { ColCurrentSiteIdWebId, "" },
                { ColQueryProperties, "" },
                { ColColumnName, ColQueryProperties },
                { ColOrderBy, ClosedDateCol + " ASC" }
            }
        };

        /// <summary>
        /// A report class having all optional request properties
        /// </summary>
        public static readonly PimReportRequest ProcessPropertiesValuesReport = new()
        {
            ReportType = ProcessPropertiesValuesReportType,
            Title = "Process Properties Values",
            InstanceStatus = ProcessInstanceStatus.Completed,
            CacheTimeInMinutes = 15,
            OptionalFilter = new Dictionary<string, string>
            {
                { ColPageIndex, "1" },// start on first page by default
                { ColPageSize, "20" },// 20 results per page by default
                { ColInstanceOwnerId, "" },
                { ColCreatedById, "" },
                { ColCurrentSiteIdWebId, "" },
                { ColQueryProperties, "" },
                { ColPropertyNames, "" },
                { ColOrderBy, ClosedDateCol + " ASC" }
            }
        };

        /// <summary>
        /// A report class having all optional request properties
        /// </summary>
        public static readonly PimReportRequest ProcessChoiceScoreReport = new()
        {
            ReportType = ProcessChoiceScoreReportType,
            Title = "Process Score",
            InstanceStatus = ProcessInstanceStatus.Completed,
            OptionalFilter = new Dictionary<string, string>
            {
                { ColInstanceOwnerId, "" },
                { ColCreatedById, "" },
                { ColCurrentSiteIdWebId, "" },
                { ColQueryProperties, "" }
            }
        };

        /// <summary>
        /// A report class having all optional request properties
        /// </summary>
        public static readonly PimReportRequest ProcessChoiceScoreChangeReport = new()
        {
            ReportType = ProcessChoiceScoreChangeReportType,
            Title = "Process Score Change",
            InstanceStatus = ProcessInstanceStatus.Completed,
            OptionalFilter = new Dictionary<string, string>
            {
                { ColInstanceOwnerId, "" },
                { ColCreatedById, "" },
                { ColCurrentSiteIdWebId, "" },
                { ColQueryProperties, "" }
            }
        };

        /// <summary>
        /// A report class having all optional request properties
        /// </summary>
        public static readonly PimReportRequest ProcessCountReport = new()
        {
            ReportType = ProcessCountReportType,
            Title = "Process Counts",
            OptionalFilter = new Dictionary<string, string>
            {
                { ColInstanceOwnerId, "" },
                { ColCreatedById, "" },
                { ColCurrentSiteIdWebId, "" },
                { ColQueryProperties, "" }
            }
        };

        /// <summary>
        /// All supported report templates in one list; Validate does not read it and picks
        /// templates by ReportType instead.
        /// </summary>
        public static readonly List<PimReportRequest> Reports = new()
        {
            ProcessCountReport,
            ProcessChoicePropertyUsageReport,
            ProcessChoiceScoreReport,
            ProcessChoiceScoreChangeReport,
            ProcessWorkflowPerformanceReport,
            ProcessAssigneeWorkflowPerformanceReport,
            ProcessRoleWorkflowPerformanceReport,
            ProcessPropertyValuesReport,
            ProcessPropertyUniqueValuesReport,
            ProcessPropertiesValuesReport
        };
    }
}
