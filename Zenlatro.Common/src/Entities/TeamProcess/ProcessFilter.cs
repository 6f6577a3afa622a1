using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.TeamProcess;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    /// <summary>
    /// An instruction to filter when selecting processes.
    /// </summary>
    public class ProcessFilter : PageFilter {
        /// <summary>
        /// Shared static default ordering by id with the flag true, also used by the parameterised
        /// constructor.
        /// </summary>
        public static OrderBy DefaultOrderBy = new OrderBy("id", true);

        public ProcessFilter() : base(1, 10, null, DefaultOrderBy) 
        {
            SupportsPagePosition = false;
        }

        /// <summary>
        /// Type 0 means no type filter; Validate checks other values against the known process
        /// types.
        /// </summary>
        public ProcessFilter(ushort pageIndex, ushort pageSize, string siteId, bool? isActive = null, ushort type = 0,
            string ownerId = null) : base(pageIndex, pageSize, null, DefaultOrderBy) 
        {
            SupportsPagePosition = false;
            SiteId = siteId;
            IsActive = isActive;
            Type = type;
            OwnerId = ownerId;
        }

        public bool? IsActive { get; set; }

        public ushort Type { get; set; }

        /// <summary>
        /// The owner/organization under which the item resides.
        /// </summary>
        public string OwnerId { get; set; }

        /// <summary>
        /// Has this ever been turned on for use?
        /// </summary>
        public bool? HasEverBeenActive { get; set; }

        /// <summary>
        /// The role to use as a filter.
        /// </summary>
        public string UsesRoleId { get; set; }

        /// <summary>
        /// The bucket in which to look for items.
        /// </summary>
        public string SiteId { get; set; }

        /// <summary>
        /// The owner of the item to find.
        /// </summary>
        public ISet<string> ScopeIds { get; set; }

        /// <summary>
        /// The (search page ordering) scope name to use.
        /// </summary>
        public string ScopeName { get; set; }


        /// <summary>
        /// Enforce internal rules.
        /// </summary>
        /// <param name="prefix">The target of the validation.  Used when reporting errors.</param>
        public override ValidationResponse Validate(string prefix)
        {
            // Interface crap.
            SupportsPagePosition = false;

            var response = base.Validate(prefix);

            response.CheckRequired("SiteId", SiteId);
            // Any Type other than 0 must cast to a valid ProcessType.
            response.CheckIsTrue(Type <= 0 || TeamProcessUtils.IsProcessTypeValid((ProcessType)Type), "Type", string.Format("{0} is an invalid Process Type", Type));

            if (!string.IsNullOrEmpty(UsesRoleId))
            {
                // Role ids are upper-cased during validation, so UsesRoleId should be compared
                // only after Validate has run.
                UsesRoleId = UsesRoleId.ToUpper();
            }

            return response;
        }

        public override string ToString() {
            return string.Format("{0}; SiteId = {1}; IsActive = {2}; Type = {3}; OwnerId = {4}", base.ToString(), this.SiteId, this.IsActive, this.Type, this.OwnerId);
        }
    }
}
