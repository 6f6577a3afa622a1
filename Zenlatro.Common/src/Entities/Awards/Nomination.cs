using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Awards
{
    /// <summary>
    /// A nomination in a campaign. Validate fills in a new GUID id when none is set.
    /// </summary>
    public class Nomination : IValidatable
    {
        public Nomination() { }

        public Nomination(Nomination src)
        {
            Id = src.Id;
            CampaignId = src.CampaignId;
        }

        public string Id { get; set; }

        public string CampaignId { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            if (Validator.IsNullOrEmpty(Id))
            {
                Id = Guid.NewGuid().ToString();
            }
            vr.CheckRequired(prefix + nameof(CampaignId), CampaignId);
            return vr;
        }
    }
}
