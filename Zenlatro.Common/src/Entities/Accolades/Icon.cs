/*
 * Describes an image that is either a URL or an icon class name; Validate requires the class only
 * when no URL is given.
 */
using System;
using System.Runtime.Serialization;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Accolades
{
    [DataContract]
    public class Icon : IValidatable
    {
        [DataMember]
        public String ImageUrl { get; set; }

        [DataMember]
        public String IconClass { get; set; }

        public ValidationResponse Validate(String prefix = "")
        {
            ValidationResponse response = new ValidationResponse();

            if (Validator.IsNullOrEmpty(this.ImageUrl, false))
            {
                // required values
                response.CheckRequired(prefix + "IconClass", this.IconClass, false);
            }
            else
            {
                // A URL takes precedence: with both set, IconClass is cleared so only the URL is
                // kept.
                this.IconClass = null;
            }
            return response;
        }
    }
}
