/*
 * Two paging filters built on PageFilter: PlansFilter adds an optional published flag and a site
 * id for plan lists, and InstancesFilter adds an optional closed flag, plan id and subject id for
 * instance lists; each ToString appends its own fields to the base text.
 */
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Entities.Stepper
{
	public class PlansFilter : PageFilter
	{
		/// <summary>
		/// Defaults to page 1, page size 255, an empty page position, ordered by Title.
		/// </summary>
		public PlansFilter() : base(1, 255, "", new OrderBy("Title"))
		{
			IsPublished = null;
		}

		public PlansFilter(ushort pageIndex, ushort pageSize, string pagePosition, OrderBy orderBy, bool? isPublished)
			: base(pageIndex, pageSize, pagePosition, orderBy)
		{
			IsPublished = isPublished;
		}

		public bool? IsPublished { get; set; }
		/// <summary>
		/// SiteId is set by neither constructor and is left out of ToString.
		/// </summary>
		public string SiteId { get; set; }

		public override string ToString()
		{
			return string.Format("{0}; IsPublished = {1}", base.ToString(), IsPublished);
		}
	}

	public class InstancesFilter : PageFilter
	{
		public InstancesFilter() : base(1, 255, "", new OrderBy("CreatedOn", false))
		{
			IsClosed = null;
		}

		public InstancesFilter(ushort pageIndex, ushort pageSize, string pagePosition, OrderBy orderBy, string planId,
			string subjectId, bool? isClosed) : base(pageIndex, pageSize, pagePosition, orderBy)
		{
			IsClosed = isClosed;
			SubjectId = subjectId;
			PlanId = planId;
		}

		public bool? IsClosed { get; set; }
		public string SubjectId { get; set; }
		public string PlanId { get; set; }


		public override string ToString()
		{
			return string.Format("{0}; IsClosed = {1}; PlanId = {2}; SubjectId = {3}", base.ToString(), IsClosed, PlanId,
				SubjectId);
		}
	}
}
