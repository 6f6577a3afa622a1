using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Posts
{
    /// <summary>
    /// Identifies one post within a tenant and site. HomeId is taken from PostId when the object is
    /// built and cannot change.
    /// </summary>
    public class PostIdentifier : AzureCustomerIdentifier, IValidatable
    {
        public PostIdentifier(AzureCustomerIdentifier aci, string postId) : base(aci)
        {
            PostId = postId;
            HomeId = ExtractHomeIdFromPostId(postId);
        }

        public PostIdentifier(string tenantId, string siteId, string appMgrDomain, string postId) : base(tenantId, siteId, appMgrDomain)
        {
            PostId = postId;
            HomeId = ExtractHomeIdFromPostId(postId);
        }

        /// <summary>
        /// The current post id.
        /// </summary>
        public string PostId { get; }

        /// <summary>
        /// The current HomeId, obtained from the post Id as POST_ITEM_ROWKEY (see <seealso cref="ExtractHomeIdFromPostId" />)
        /// <para>
        /// May be null, if the PostId does not follow the required syntax.
        /// </para>
        /// </summary>
        public string HomeId { get; }

        /// <summary>
        /// Validates the current identifier to ensure tenantId, siteId, domain, postId, and homeId are acceptable values
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = base.Validate(prefix);

            vr.CheckRequired(nameof(PostId), PostId);
            // An id with no usable '_' gives a null HomeId, so validation fails.
            vr.CheckRequired(nameof(HomeId), HomeId);

            return vr;
        }

        /// <summary>
        /// Extracts the Home identifier from a provided postId, which is expected to be a part of the postId
        /// </summary>
        /// <param name="postId">The postId to extract from</param>
        public static string ExtractHomeIdFromPostId(string postId)
        {
            if (string.IsNullOrEmpty(postId)) {
                return null;
            } else {
                // The last '_' is used, so home ids may themselves contain underscores. For
                // example, "a_b_guid" gives "a_b".
                int ix = postId.LastIndexOf('_');

                // An id with no '_' (-1) or one starting with '_' (0) gives null, because it has
                // no home part.
                if (ix < 1) {
                    return null;
                } else {
                    return postId.Substring(0, ix);
                }
            }
        }

        public override string ToString()
        {
            return "TenantId = " + TenantId + ", SiteId = " + SiteId + ", PostId = " + PostId;
        }
    }
}
