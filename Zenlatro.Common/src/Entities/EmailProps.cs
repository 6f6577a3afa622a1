/*
 * Carries one email message's addresses, sender, subject and body. BCC accepts any sequence, while
 * To and CC are lists.
 */
using System.Collections.Generic;

namespace Zenlatro.Common.Entities
{
    public class EmailProps
    {
        public IEnumerable<string> BCC { get; set; }
        public string Body { get; set; }
        public List<string> CC { get; set; }
        public string From { get; set; }
        public string Subject { get; set; }
        public List<string> To { get; set; }
    }
}
