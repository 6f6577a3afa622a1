/*
 * Serializable per-request context holding the current URL, the SP app token and web URLs, the
 * language ids and a reference to the application configuration. Settings starts as an empty
 * string dictionary, so adds need no null check.
 */
using System;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities
{
    [System.Serializable]
    public class ApplicationContext
    {
        public ApplicationContext()
        {
            Settings = new Dictionary<string, string>();
        }

        public string Url { get; set; }
        public string SPAppToken { get; set; }
        public string SPHostUrl { get; set; }
        public string SPAppWebUrl { get; set; }
        public string SPLanguage { get; set; }
        public ApplicationConfiguration Config { get; set; }
        public Dictionary<string, string> Settings { get; set; }
        public int DefaultLanguageId { get; set; }
        public int LanguageId { get; set; }
    }
}
