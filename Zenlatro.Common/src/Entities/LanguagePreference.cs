using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// The language a user reads (LCID and code) and the one to fall back on; US English by default.
    /// </summary>
    [Serializable]
    public class LanguagePreference : IValidatable
    {
        public int Id { get; set; } = Constants.EnUS;

        public int FallbackId { get; set; } = Constants.EnUS;

        public string Code { get; set; } = "en-us";

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckIsTrue(Id > 0, prefix + nameof(Id), "must be a valid language id");
            vr.CheckIsTrue(FallbackId > 0, prefix + nameof(FallbackId), "must be a valid language id");
            return vr;
        }
    }
}
