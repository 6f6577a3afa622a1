/*
 * Describes a request to create a team process, with its id, type, scope, name, starting role,
 * review tasks and step count. Validate checks it and normalizes it in place: the Id is
 * upper-cased once it passes the word check, each review task's own validation is merged into one
 * response, and a Wizard process must have at least two steps.
 */
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Entities.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class NewProcessRequest : Interfaces.Rest.IValidatable
    {
        public string Id { get; set; }

        public ProcessType ProcessType { get; set; }

        public IdName Scope { get; set; }

        public string Name { get; set; }

        public string StartRoleId { get; set; }

        public List<NewProcessRequestReview> ReviewTasks { get; set; }

        /// <summary>
        /// For ProcessType.Wizard, there must be at least 2
        /// </summary>
        public ushort StepCount { get; set; }

        /// <summary>
        /// Mutates the request as it validates, so call it before the Id is used for lookups or
        /// storage.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();
            // The Id is upper-cased only when the word check passes, so an invalid Id keeps its
            // original casing.
            if (vr.CheckIsWord(prefix + "Id", Id, 60))
            {
                Id = Id.ToUpper();
            }
            vr.CheckIsTrue(TeamProcessUtils.IsProcessTypeValid(ProcessType), prefix + "ProcessType", $"{ProcessType} is not a supported ProcessType");

            // The check passes when review tasks exist or the type does not need them; nested task
            // validation only runs after that check passes.
            if (vr.CheckIsTrue(!Validator.IsNullOrEmpty(ReviewTasks) || !TeamProcessUtils.MustProcessTypeUseReview(ProcessType), prefix + "ProcessType", $"{ProcessType} requires a Review task"))
            {
                if (!Validator.IsNullOrEmpty(ReviewTasks))
                {
                    ReviewTasks.ForEach(rt => vr.AddValidationResult(rt.Validate()));
                }
            }
            // Any ProcessType other than Wizard skips this rule, so StepCount 0 or 1 is accepted
            // for those types.
            vr.CheckIsTrue(ProcessType != ProcessType.Wizard || StepCount >= 2, "StepCount", $"A wizard process must have at least 2 steps");

            return vr;
        }
    }
}
