namespace Zenlatro.Common.Entities.Awards
{
    using Zenlatro.Common.Entities.Rest;
    using Zenlatro.Common.Interfaces.Rest;
    using Newtonsoft.Json;

    /// <summary>
    /// The user employee award.
    /// </summary>
    public class UserEmployeeAward : EmployeeAward
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserEmployeeAward"/> class.
        /// </summary>
        [JsonConstructor]
        public UserEmployeeAward()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UserEmployeeAward"/> class.
        /// </summary>
        /// <param name="src">
        /// The src.
        /// </param>
        public UserEmployeeAward(EmployeeAward src) : base(src)
        {
        }

        #region Public properties

        /// <summary>
        /// Gets or sets the award name.
        /// </summary>
        public string AwardName { get; set; }

        /// <summary>
        /// Gets or sets the award image url.
        /// </summary>
        public string AwardImageUrl { get; set; }

        #endregion Public properties

        #region Public methods
        /// <summary>
        /// The set award.
        /// </summary>
        /// <param name="award">The award.</param>
        /// <param name="langId">The language identifier.</param>
        /// <param name="fallBackLang">The fall back language.</param>
        public void SetAward(Award award, int langId, int fallBackLang)
        {
            // The award is ignored when it is null or when its id differs from an AwardId already
            // set. A null AwardId accepts any award.
            if (award == null || (this.AwardId != null && this.AwardId != award.Id))
            {
                return;
            }

            // Unlike the campaign types, the language ids have no defaults here and must be
            // passed.
            AwardName = award.Name.GetTranslatedText(langId, fallBackLang, award.Id);
            AwardImageUrl = award.ImageUrl;
        }


        /// <summary>
        /// The to string.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public override string ToString() => this.Employee?.Name + ": " + this.AwardId;
        #endregion Public methods
    }

    /// <summary>
    /// The employee award filter.
    /// </summary>
    public class EmployeeAwardFilter : PageFilter
    {
        /// <summary>
        /// Gets or sets the language id.
        /// </summary>
        public int LanguageId { get; set; } = Constants.EnUS;

        /// <summary>
        /// Gets or sets the fallback language id.
        /// </summary>
        public int FallbackLanguageId { get; set; } = Constants.EnUS;

        /// <summary>
        /// These static fields are public and mutable, so changing them alters the default order
        /// for every filter created afterwards. The value uses the "property|flag" form that
        /// OrderBy parses.
        /// </summary>
        public static string DefaultOrderByValue = "AwardedDate|false";
        /// <summary>
        /// This shared instance is reused by every parameterless filter, so editing its
        /// PropertyName, as Validate does, affects all of those filters.
        /// </summary>
        public static OrderBy DefaultOrderBy = new OrderBy(DefaultOrderByValue);
        public EmployeeAwardFilter() : base(1, 20, orderBy: DefaultOrderBy)
        {
            // Position-based paging is switched off for this filter in every constructor and again
            // in Validate.
            SupportsPagePosition = false;
        }

        public EmployeeAwardFilter(
            string siteId,
            string awardId = null,
            string employeeId = null,
            string awardedDateFrom = null,
            string awardedDateTo = null,

            ushort pageIndex = 1,
            ushort pageSize = 20,
            OrderBy orderBy = null) : base(pageIndex, pageSize, orderBy: orderBy)
        {
            SupportsPagePosition = false;
            SiteId = siteId;
            AwardId = awardId;
            EmployeeId = employeeId;
            AwardedDateFrom = awardedDateFrom;
            AwardedDateTo = awardedDateTo;
            // Each filter built this way gets its own default OrderBy instance instead of the
            // shared static one.
            if (orderBy == null)
            {
                this.OrderBy = new OrderBy(EmployeeAwardFilter.DefaultOrderByValue);
            }
        }

        /// <summary>
        /// Gets or sets the employee id.
        /// </summary>
        public string EmployeeId { get; set; }


        /// <summary>
        /// Gets or sets the award id.
        /// </summary>
        public string AwardId { get; set; }

        /// <summary>
        /// Gets or sets the site id.
        /// </summary>
        public string SiteId { get; set; }

        /// <summary>
        /// Gets or sets the awarded date from.
        /// </summary>
        public string AwardedDateFrom { get; set; }

        /// <summary>
        /// Gets or sets the awarded date to.
        /// </summary>
        public string AwardedDateTo { get; set; }

        #region Public methods

        /// <summary>
        /// Validates the specified prefix.
        /// </summary>
        /// <param name="prefix">The prefix.</param>
        /// <returns></returns>
        public override ValidationResponse Validate(string prefix)
        {
            // Reset before base validation so a caller cannot re-enable position-based paging.
            SupportsPagePosition = false;
            var validation = base.Validate(prefix);

            validation.CheckRequired(nameof(this.SiteId), this.SiteId);
            // A sort on "Id" is rewritten to lowercase "id". Validate therefore changes the
            // filter's state.
            if (this.OrderBy.PropertyName == "Id")
            {
                this.OrderBy.PropertyName = "id";
            }

            // A language id of zero or below falls back to 1033. The fallback language id is not
            // checked.
            if (LanguageId <= 0)
            {
                LanguageId = Constants.EnUS;
            }

            return validation;
        }


        /// <summary>
        /// The to string.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public override string ToString()
        {
            return $"{base.ToString()}; {nameof(this.SiteId)} = {this.SiteId}; {nameof(this.AwardId)} = {this.AwardId}";
        }
        #endregion Public methods
    }

    /// <summary>
    /// One campaign winner entry. Validate fills in a new GUID id when none is set.
    /// </summary>
    public class CampaignWinnerBase : IValidatable
    {
        public string Id { get; set; }

        public string CampaignId { get; set; }

        /// <summary>
        /// Defaults to the current UTC time, so an entry without an explicit date is stamped when
        /// it is created.
        /// </summary>
        public System.DateTime AwardedDate { get; set; } = System.DateTime.UtcNow;

        public Employee Winner { get; set; }

        [JsonConstructor]
        public CampaignWinnerBase()
        {

        }
        public CampaignWinnerBase(CampaignWinnerBase src)
        {
            this.Id = src.Id;
            this.CampaignId = src.CampaignId;
            // The copy shares the same Winner instance as the source.
            this.Winner = src.Winner;
            this.AwardedDate = src.AwardedDate;
        }



        /// <summary>
        /// The validate.
        /// </summary>
        /// <param name="prefix">
        /// The prefix.
        /// </param>
        /// <returns>
        /// The <see cref="ValidationResponse"/>.
        /// </returns>
        public ValidationResponse Validate(string prefix)
        {
            var validation = new ValidationResponse();
            if (Validator.IsNullOrEmpty(Id))
            {
                // Validate assigns an id whenever one is missing, so calling it changes the
                // object.
                Id = System.Guid.NewGuid().ToString();
            }
            validation.CheckRequired(prefix + nameof(CampaignId), CampaignId);
            validation.CheckRequiredAndValid(prefix + nameof(Winner), Winner);

            return validation;
        }

        /// <summary>
        /// The to string.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public override string ToString() => $"{this.CampaignId}:{this.Winner}";
    }
}
