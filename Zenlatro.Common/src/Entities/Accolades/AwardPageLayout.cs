/*
 * Pairs an award page layout with its translated description. Validate requires both, and also
 * validates the description's content, while the layout is only checked for presence and its
 * columns and sections are not inspected.
 */
using System.Runtime.Serialization;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Accolades
{
    [DataContract]
    public class AwardPageLayout : IValidatable
    {

        public AwardPageLayout() { }

        public AwardPageLayout(PageLayout layout, TextTranslations description)
        {
            Layout = layout;
            Description = description;
        }

        [DataMember]
        public PageLayout Layout { get; set; }

        [DataMember]
        public TextTranslations Description { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();

            // required values
            response.CheckRequiredAndValid(prefix + "Description", Description);

            response.CheckRequired(prefix + "Layout", Layout);

            return response;
        }


    }
}
