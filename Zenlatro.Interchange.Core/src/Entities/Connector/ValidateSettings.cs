/*
 * Carries validation output. Each ValidateSetting reports one key with its value as object, plus
 * status, message and type strings. ValidateSettings wraps the list with an overall message and
 * status.
 */
using System.Collections.Generic;


namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class ValidateSetting
    {
        public string key { get; set; }
        public object value { get; set; }
        public string status { get; set; }
        public string message { get; set; }
        public string type { get; set; }
    }

    public class ValidateSettings
    {
        public List<ValidateSetting> ValidationResults { get; set; }
        public string ValidationMessage { get; set; }
        public string ValidationStatus { get; set; }

    }
}
