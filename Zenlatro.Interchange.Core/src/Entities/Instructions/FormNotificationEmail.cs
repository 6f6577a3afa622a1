/*
 * Subject, body and recipient of a notification email. The constructor sets all three to empty
 * strings, so they are null only if a caller assigns null.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    public class FormNotificationEmail
    {
        public String Subject { get; set; }
        public String Body { get; set; }
        public String To { get; set; }

        public FormNotificationEmail()
        {
            Subject = string.Empty;
            Body = string.Empty;
            To = string.Empty;
        }
    }
}
