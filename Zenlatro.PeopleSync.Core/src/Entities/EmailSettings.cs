/*
 * Holds SMTP connection details and notification addresses. The port is stored as a string, not a
 * number.
 */
namespace Zenlatro.PeopleSync.Core.Entities
{
    public class EmailSettings
    {
        public string SmtpHost { get; set; }
        public string SmtpPort { get; set; }
        public string SmtpUser { get; set; }
        public string SmtpPassword { get; set; }
        public bool SendUsingAppManager { get; set; }
        public string NotifyTo { get; set; }
        public string NotifyFrom { get; set; }
    }
}
