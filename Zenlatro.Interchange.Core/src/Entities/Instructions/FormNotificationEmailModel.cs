/*
 * Data for a notification email: a name, the form title, a URL and the form's field name-value
 * pairs.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System.Collections.Generic;

    public class FormNotificationEmailModel
    {
        public string Name { get; set; }
        public string FormTitle { get; set; }
        public string Url { get; set; }
        public List<FormFields> FormFields { get; set; }
    }
}
