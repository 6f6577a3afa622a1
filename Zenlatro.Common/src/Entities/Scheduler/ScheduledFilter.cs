using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Scheduler
{
    /// <summary>
    /// Build filter for scheduled requests by supporting the likes of: Status, Name, and parameters
    /// </summary>
    public class ScheduledFilter : PageFilter
    {
        /// <summary>
        /// This constructor is called by the JSON deserializer 
        /// </summary>
        [JsonConstructor]
        public ScheduledFilter() : base(1, 10, null, new OrderBy($"{nameof(ScheduledRequestCall.Request)}.{nameof(ScheduledRequest.ScheduledDate)}", false))
        {
            // The default lists newest ScheduledDate first, page 1, 10 items. The path
            // "Request.ScheduledDate" points through ScheduledRequestCall.
            SupportsPagePosition = false;
        } //NOSONAR -- standard required constructor for derived types

        public ScheduledFilter(string tenantId, ushort pageIndex, ushort pageSize, OrderBy orderBy) : base(pageIndex, pageSize, null, orderBy)
        {
            TenantId = tenantId;
            SupportsPagePosition = false;
        }

        /// <summary>
        /// Alternates constructor for OrderBy as String ie: "Request.ScheduledDate|False"
        /// </summary>
        public ScheduledFilter(string tenantId, ushort pageIndex, ushort pageSize, string orderBy = "Request.ScheduledDate|False")
                : base(pageIndex, pageSize, null, new OrderBy(orderBy))
        {
            TenantId = tenantId;
            SupportsPagePosition = false;
        }

        public string TenantId { get; set; }

        /// <summary>
        /// Optional match to {@link ScheduledRequest#name}.  Supports partial names.  If partial names are included, case sensitivity
        /// must match the original name string.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Optional statuses list. If not provided, all statuses are returned.  If provided, only the relevant statuses are returned.
        /// Supports ScheduleRequestCall constants.
        /// <para>
        /// Statuses include:
        /// <code>ScheduleRequestCall.Pending</code>,
        /// <code>ScheduleRequestCall.Retrying</code>,
        /// <code>ScheduleRequestCall.Processing</code>,
        /// <code>ScheduleRequestCall.Completed</code>, and
        /// <code>ScheduleRequestCall.Failed</code>
        /// </para>
        /// </summary>
        public ISet<string> Statuses { get; set; }

        /// <summary>
        /// Optional list for filtering method parameters.  Filtering of parameters may not be efficient and may be slow.
        /// </summary>
        public List<MethodParameterValue> MethodParameters { get; set; }

        public override ValidationResponse Validate(string prefix)
        {
            // Page-position paging is always off for scheduled searches.
            SupportsPagePosition = false;

            ValidationResponse vr = base.Validate(prefix);

            vr.CheckRequired(prefix + nameof(TenantId), TenantId);

            return vr;
        }

        public void AssertValid(string prefix)
        {
            ValidationResponse vr = Validate(prefix);
            if (vr.IsError())
            {
                // Turns validation errors into an ApiException, so callers can use one line
                // instead of checking the response.
                throw new ApiException(vr);
            }
        }

        public override string ToString()
        {
            return base.ToString() + "; TenantId = " + TenantId;
        }

        /// <summary>
        /// Matches a method call argument by its zero-based position and its string value.
        /// </summary>
        public class MethodParameterValue
        {
            public MethodParameterValue() { } //NOSONAR -- standard required constructor for derived types

            public MethodParameterValue(ushort index, string value)
            {
                ParameterIndex = index;
                ParameterValue = value;
            }

            /// <summary>
            /// Method parameter zero-based index.
            /// </summary>
            public ushort ParameterIndex { get; set; }

            /// <summary>
            /// Method parameter values are supported as simple strings.  If a parameter a class/object or builtin, they
            /// will need to be converted to string for querying.
            /// </summary>
            public string ParameterValue { get; set; }
        }
    }
}
