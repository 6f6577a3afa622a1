/*
 * Request to complete one step on behalf of a person; it implements IValidatable so it can be
 * checked before use.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Enums;

namespace Zenlatro.Interchange.Core.Entities.Stepper
{
    public class CompleteStepRequest : IValidatable
    {
        public string StepId { get; set; }
        public IdName Person { get; set; }

        /// <summary>
        /// The prefix is prepended to each checked name, so "body." yields "body.StepId". Person is
        /// passed both to CheckRequired and to CheckValid.
        /// </summary>
        public ValidationResponse Validate(string prefix)
        {
            var result = new ValidationResponse();

            result.CheckRequired(prefix + nameof(StepId), StepId);
            result.CheckRequired(prefix + nameof(Person), Person);
            result.CheckValid(prefix + nameof(Person), Person);

            return result;
        }
    }
}
