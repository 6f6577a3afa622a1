/*
 * Bundles a preference map, corporate message and newsletter UI data, and a template URL prefix
 * into one container with no behaviour of its own.
 */
using Zenlatro.Common.Entities.CorporateMessaging;
using Zenlatro.Common.Entities.EmailNewsletter;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.BroadcastCenter
{
    public class BroadcastCenterUiData
    {
        public Dictionary<string, string> Preferences {get;set;}
        public CorporateMessageUiData CorporateMessageUiData { get; set; }
        public EmailNewsletterUiData EmailNewsletterUiData { get; set; }
        public string TemplateUrlPrefix { get; set; }
    }
}
