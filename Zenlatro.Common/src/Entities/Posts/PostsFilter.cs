/*
 * Holds paging filters for two listings, post homes and posts. Each constructor turns
 * page-position support off, and Validate turns it off again before the base checks run. Both
 * filters need TenantId, SiteId and a User that passes its own validation. The defaults differ:
 * PostHomesFilter orders by "Id" with the flag set to true, and PostsFilter orders by
 * Post.CreatedDate with the flag set to false.
 */
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Posts;

namespace Zenlatro.Common.Entities.Posts
{
    public class PostHomesFilter : PageFilter
    {
        public PostHomesFilter() : base(1, 10, null, new OrderBy("Id", true))
        {
            SupportsPagePosition = false;
        } //NOSONAR -- standard required constructor for derived types

        /// <summary>
        /// Both language ids are stored as given, and Validate never checks them.
        /// </summary>
        public PostHomesFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, 
            string tenantId, string siteId, int langId, int fallbackLangId, User user) : base(pageIndex, pageSize, null, orderBy)
        {
            TenantId = tenantId;
            SiteId = siteId;
            LanguageId = langId;
            FallbackLanguageId = fallbackLangId;
            User = user;
            SupportsPagePosition = false;
        }

        public string TenantId { get; set; }

        public string SiteId { get; set; }
    
        public User User { get; set; }
    
        public int LanguageId { get; set; }
    
        public int FallbackLanguageId { get; set; }

        public bool? IsActive { get; set; }
    
        public string IdStartsWith { get; set; }

        public override ValidationResponse Validate(string prefix)
        {
            // Resetting before base.Validate overrides a true value set after construction, for
            // example by deserialization.
            SupportsPagePosition = false;

            ValidationResponse vr = base.Validate(prefix);

            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);
            // A missing User fails this check, and so does a User that fails its own validation.
            vr.CheckRequiredAndValid(prefix + nameof(User), User);

            return vr;
        }

        public override string ToString()
        {
            // The null-conditional keeps ToString from throwing when User is not yet set, for
            // example before Validate has run.
            return base.ToString() + "; TenantId = " + TenantId + "; SiteId = " + SiteId + "; User = " + User?.Name;
        }
    }

    public class PostsFilter : PageFilter
    {
        public PostsFilter() : base(1, 10, null, new OrderBy(nameof(Post.CreatedDate), false))
        {
            SupportsPagePosition = false;
        } //NOSONAR -- standard required constructor for derived types

        /// <summary>
        /// AuthorId, Statuses, HomeId, PostTypeIds, LanguageIds and Tags stay null here and are set
        /// after construction.
        /// </summary>
        public PostsFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, 
            string tenantId, string siteId, User user) : base(pageIndex, pageSize, null, orderBy)
        {
            TenantId = tenantId;
            SiteId = siteId;
            User = user;
            SupportsPagePosition = false;
        }

        public string TenantId { get; set; }

        public string SiteId { get; set; }
    
        public User User { get; set; }
    
        public string AuthorId { get; set; }
    
        public ISet<PostStatus> Statuses { get; set; }
        
        public string HomeId { get; set; }

        public ISet<string> PostTypeIds { get; set; }

        public ISet<int> LanguageIds { get; set; }

        public ISet<string> Tags { get; set; }

        public override ValidationResponse Validate(string prefix)
        {
            // This repeats the constructor setting so the base validation never sees page-position
            // support switched on.
            SupportsPagePosition = false;

            ValidationResponse vr = base.Validate(prefix);

            // Only these three values are required; every other criterion in this class can be
            // null.
            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);
            vr.CheckRequiredAndValid(prefix + nameof(User), User);

            return vr;
        }

        public override string ToString()
        {
            return base.ToString() + "; TenantId = " + TenantId + "; SiteId = " + SiteId + "; User = " + User?.Name;
        }
    }
}
