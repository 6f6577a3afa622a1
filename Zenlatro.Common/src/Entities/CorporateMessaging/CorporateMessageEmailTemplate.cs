/*
 * Holds a named corporate-message email template with optional CSS and creation and modification
 * audit fields. The copy constructor duplicates another template field by field. Validate gives
 * the template a GUID id when it has none, then checks Name and Template.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;

namespace Zenlatro.Common.Entities.CorporateMessaging
{
    public class CorporateMessageEmailTemplate : IValidatable
    {
        /// <summary>
        /// Token that will be replaced with message template.
        /// </summary>
        public const string MessageReplacementToken = "{{{Message}}}";
        /// <summary>
        /// Both dates default to the UTC construction time, and the copy constructor overwrites
        /// them with the source's values.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public DateTime LastModifiedDate { get; set; } = DateTime.UtcNow;
        public CorporateMessageEmailTemplate() { }
        public CorporateMessageEmailTemplate(CorporateMessageEmailTemplate src)
        {
            Id = src.Id;
            Name = src.Name;

            LastModifiedBy = src.LastModifiedBy;
            LastModifiedDate = src.LastModifiedDate;

            // A source with no creator takes its last modifier as the creator.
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
        /// Id is assigned before the checks, so a template that fails Name or Template still keeps
        /// its new GUID.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var response = new ValidationResponse();

            if (Validator.IsNullOrEmpty(Id, false))
            {
                Id = Guid.NewGuid().ToString();
            }
            // Both checks run, so a template missing both Name and Template gets both errors.
            response.CheckRequired(prefix + "Name", Name, false);
            response.CheckRequired(prefix + "Template", Template, false);

            return response;
        }
    }
}
