/*
 * Carries a request to create an email newsletter: name, process id, optional source newsletter id
 * to copy, URL template and language ids. Validate requires Name, ProcessId and LanguageIds.
 * EmailNewsletter's request constructor reads Name, ProcessId and LanguageIds.
 */
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.EmailNewsletter
{
    public class NewEmailNewsletter : IValidatable
    {
        public string Name { get; set; }
        public string ProcessId { get; set; }
        public string CopyEmailNewsletterId { get; set; }

        public string UrlTemplate { get; set; }

        /// <summary>
        /// Ignored by Newtonsoft.Json, so it is neither written nor read from JSON and must be set
        /// in code.
        /// </summary>
        [JsonIgnore]
        public string RequestUrl { get; set; }

        public List<int> LanguageIds { get; set; }


        /// <summary>
        /// CopyEmailNewsletterId and UrlTemplate are optional.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var response = new ValidationResponse();

            response.CheckRequired(prefix + "Name", Name, false);
            response.CheckRequired(prefix + "ProcessId", ProcessId, false);
            response.CheckRequired(prefix + "LanguageIds", LanguageIds);

            return response;
        }

        public override string ToString()
        {
            return $"Name: {Name}, ProcessId: {ProcessId}";
        }
    }
}
