namespace Zenlatro.Common.Entities.Awards
{
    /// <summary>
    /// A winner of a campaign.
    /// </summary>
    public class CampaignWinner : CampaignWinnerBase
    {
        public CampaignWinner() { }

        public CampaignWinner(CampaignWinner src) : base(src) { }
    }
}
