namespace Zenlatro.Common.Entities.Awards
{
    #region 

    using Zenlatro.Common.Entities.Rest;
    using Newtonsoft.Json;

    #endregion

    /// <summary>
    /// The user campaign winners.
    /// </summary>
    public class UserCampaignWinnerBases
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserCampaignWinnerBases"/> class.
        /// </summary>
        [JsonConstructor]
        public UserCampaignWinnerBases()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UserCampaignWinnerBases"/> class.
        /// </summary>
        /// <param name="campaign">
        /// The campaign.
        /// </param>
        /// <param name="award">
        /// The award.
        /// </param>
        /// <param name="winners">
        /// The winners.
        /// </param>
        /// <param name="langId">
        /// The lang id.
        /// </param>
        /// <param name="fallbackLang">
        /// The fallback lang.
        /// </param>
        public UserCampaignWinnerBases(Campaign campaign, Award award, Page<CampaignWinnerBase> winners, int langId = Constants.EnUS, int fallbackLang = Constants.EnUS)
        {
            CampaignId = campaign.Id;
            CampaignName = campaign.Name.GetTranslatedText(langId, fallbackLang, campaign.Id);
            AwardId = campaign.AwardId;
            // The award id stands in as the name until a matching award supplies a translated
            // name.
            AwardName = campaign.AwardId;
            if (award != null)
            {
                // Language ids default to 1033 for both the requested and the fallback language.
                SetAward(award, langId, fallbackLang);
            }
            CampaignWinners = winners;
        }

        #region Public properties

        /// <summary>
        /// Gets or sets the campaign id.
        /// </summary>
        public string CampaignId { get; set; }

        /// <summary>
        /// Gets or sets the campaign name.
        /// </summary>
        public string CampaignName { get; set; }

        /// <summary>
        /// Gets or sets the award id.
        /// </summary>
        public string AwardId { get; set; }

        /// <summary>
        /// Gets or sets the award name.
        /// </summary>
        public string AwardName { get; set; }

        /// <summary>
        /// Gets or sets the award image url.
        /// </summary>
        public string AwardImageUrl { get; set; }

        /// <summary>
        /// Gets or sets the campaign winners.
        /// </summary>
        public Page<CampaignWinnerBase> CampaignWinners { get; set; }

        #endregion Public properties

        #region Public methods

        /// <summary>
        /// The set award.
        /// </summary>
        /// <param name="award">
        /// The award.
        /// </param>
        /// <param name="langId">
        /// The lang id.
        /// </param>
        /// <param name="fallBackLang">
        /// The fall back lang.
        /// </param>
        public void SetAward(Award award, int langId = Constants.EnUS, int fallBackLang = Constants.EnUS)
        {
            // The award is ignored when it is null or when its id differs from an AwardId already
            // set. A null AwardId accepts any award.
            if (award == null || (this.AwardId != null && this.AwardId != award.Id))
            {
                return;
            }

            // The award's id is passed along with the language choice to the translation lookup.
            AwardName = award.Name.GetTranslatedText(langId, fallBackLang, award.Id);
            AwardImageUrl = award.ImageUrl;
        }




        /// <summary>
        /// The to string.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public override string ToString() => this.CampaignId + ": " + this.AwardId;

        #endregion Public methods
    }
}
