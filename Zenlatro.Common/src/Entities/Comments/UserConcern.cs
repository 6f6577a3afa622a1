/*
 * One user's report against a comment: who filed it, the concern kind, and a creation time that
 * defaults to the current UTC time. Validate requires a valid author and a concern.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;

namespace Zenlatro.Common.Entities.Comments
{
    public class UserConcern : IValidatable
    {
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        public UserId Author { get; set; }
        public string Concern { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckRequiredAndValid(prefix + nameof(Author), Author);
            vr.CheckRequired(prefix + nameof(Concern), Concern);
            return vr;
        }
    }
}
