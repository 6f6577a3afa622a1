/*
 * Holds a named Teams message template. Validate assigns the id before checking anything, so a
 * template that fails on a missing Name still comes back with an id.
 */
using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.CorporateMessaging
{
    /// <summary>
    /// Teams message template of corporate messages; like CorporateMessageEmailTemplate, a missing
    /// id gets a new GUID on validation.
    /// </summary>
    public class CorporateMessageTeamsTemplate : IValidatable
    {
        public CorporateMessageTeamsTemplate() { }

        /// <summary>
        /// Every copied member is a string, and strings are immutable, so the copy cannot be
        /// changed through src.
        /// </summary>
        public CorporateMessageTeamsTemplate(CorporateMessageTeamsTemplate src)
        {
            Id = src.Id;
            Name = src.Name;
            Template = src.Template;
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Template { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var response = new ValidationResponse();
            if (Validator.IsNullOrEmpty(Id, false))
            {
                Id = Guid.NewGuid().ToString();
            }
            // The field names are literals, not nameof: with prefix "teams." the errors read
            // "teams.Name" and "teams.Template", and renaming a property leaves these names
            // unchanged.
            response.CheckRequired(prefix + "Name", Name, false);
            response.CheckRequired(prefix + "Template", Template, false);
            return response;
        }
    }
}
