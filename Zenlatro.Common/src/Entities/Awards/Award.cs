using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Awards
{
    /// <summary>
    /// An award that campaigns refer to by AwardId. Validate upper-cases Id, which changes the
    /// object.
    /// </summary>
    public class Award : IValidatable
    {
        public string Id { get; set; }
        public TextTranslations Name { get; set; }
        public string ImageUrl { get; set; }
        public bool IsActive { get; set; }
        public bool HasEverBeenUsed { get; set; }
        //we specify only one role because later on, a role might be an editorial role indicating the manager
        //there is no limit but we suggest a maximum of 5 awards per role otherwise the award ID in the email body won't be clickable
        public string AwardByRoleId { get; set; }

        [JsonConstructor]
        public Award()
        {
        }

        /// <summary>
        /// Shallow copy. Name is shared with src.
        /// </summary>
        public Award(Award src)
        {
            Id = src.Id;
            Name = src.Name;
            ImageUrl = src.ImageUrl;
            AwardByRoleId = src.AwardByRoleId;
            IsActive = src.IsActive;
            HasEverBeenUsed = src.HasEverBeenUsed;
        }

        public ValidationResponse Validate(string prefix)
        {
            var vr = new ValidationResponse();

            // Name is checked only when Id passes. Because Id is upper-cased first, "campaigns" is
            // also rejected.
            if (vr.CheckIsWord($"{prefix}Id", Id, 30))
            {
                Id = Id.ToUpper();
                vr.CheckIsFalse(Id.Equals("CAMPAIGNS"), $"{prefix}Id", "CAMPAIGNS is a key word and can't be used as an award ID");
                vr.CheckRequiredAndValid($"{prefix}Name", Name);
            }
            return vr;
        }

        public override string ToString()
        {
            return Id;
        }
    }
}
