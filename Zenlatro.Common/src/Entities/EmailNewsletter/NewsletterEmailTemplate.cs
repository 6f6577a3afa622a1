/*
 * Holds a named newsletter email template with optional CSS and creation and modification audit
 * fields. The copy constructor duplicates another template field by field. Validate assigns a GUID
 * id when none is set, then requires Name and Template. CosmosNewsletterEmailTemplate extends it
 * with tenant and site ids for storage.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;
namespace Zenlatro.Common.Entities.EmailNewsletter
{
    public class NewsletterEmailTemplate : IValidatable
    {
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public DateTime LastModifiedDate { get; set; } = DateTime.UtcNow;
        public NewsletterEmailTemplate() { }
        /// <summary>
        /// The source's dates replace the construction-time defaults.
        /// </summary>
        public NewsletterEmailTemplate(NewsletterEmailTemplate src)
        {
            Id = src.Id;
            Name = src.Name;

            LastModifiedBy = src.LastModifiedBy;
            LastModifiedDate = src.LastModifiedDate;

            // A source without a creator falls back to its last modifier.
            CreatedBy = src.CreatedBy ?? src.LastModifiedBy;
            CreatedDate = src.CreatedDate;

            Template = src.Template;
            Css = src.Css;
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public IdName CreatedBy { get; set; }

        public IdName LastModifiedBy { get; set; }
        public string Template { get; set; }
        public string Css { get; set; }

        /// <summary>
        /// The GUID is assigned even when the Name or Template check then fails.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var response = new ValidationResponse();

            if (Validator.IsNullOrEmpty(Id, false))
            {
                Id = Guid.NewGuid().ToString();
            }
            response.CheckRequired(prefix + "Name", Name, false);
            response.CheckRequired(prefix + "Template", Template, false);

            return response;
        }
    }
}
