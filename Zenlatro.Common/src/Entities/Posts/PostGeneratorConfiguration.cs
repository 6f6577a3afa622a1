/*
 * Describes how posts are generated automatically from a template post and the name of a date
 * property, and validates that setup.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Posts
{
    public class PostGeneratorConfiguration : IValidatable
    {
        public Post PostTemplate { get; set; }

        public string DateProperty { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var validationResponse = new ValidationResponse();
            validationResponse.CheckRequired(prefix + nameof(DateProperty), DateProperty);
            validationResponse.CheckRequired(prefix + nameof(PostTemplate), PostTemplate);
            // Template fields are checked only when both required values passed, which keeps the
            // PostTemplate dereferences below from running on a null template.
            if (!validationResponse.IsError())
            {
                validationResponse.CheckRequired(prefix + nameof(PostTemplate.PostTypeId), PostTemplate.PostTypeId);
                validationResponse.CheckRequiredAndValid(prefix + nameof(PostTemplate.Author), PostTemplate.Author);
                if (validationResponse.CheckRequiredAndValid(prefix + nameof(PostTemplate.Audience), PostTemplate.Audience))
                {
                    // Runs only when the audience is present and valid. A template aimed at
                    // everyone is rejected, and this message is keyed by Audience without the
                    // prefix.
                    validationResponse.CheckIsFalse(PostTemplate.Audience.UsesEveryone, nameof(PostTemplate.Audience), "Anyone audience is not supported");
                }
                validationResponse.CheckRequiredAndValid(prefix + nameof(PostTemplate.Message), PostTemplate.Message);
            }
            return validationResponse;
        }

        public override string ToString()
        {
            return "PostTypeId = " + PostTemplate?.PostTypeId + "; DateProperty = " + DateProperty;
        }
    }
}
