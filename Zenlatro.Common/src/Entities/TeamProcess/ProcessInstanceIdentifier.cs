/*
 * Extends a process identifier with the id of one instance of that process. The instance id is
 * added to validation and to the string form.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessInstanceIdentifier : ProcessIdentifier, IValidatable
    {
        public string InstanceId { get; set; }

        public ProcessInstanceIdentifier()
        {
        }

        /// <summary>
        /// Both the requested and the fallback language ids default to Constants.EnUS. Every
        /// argument except the instance id goes to the base constructor.
        /// </summary>
        public ProcessInstanceIdentifier(string tenantId, string siteId, string processId, string instanceId, string requestUrl, int langId = Constants.EnUS, int fallbackLangId = Constants.EnUS) : base(tenantId, siteId, processId, requestUrl, langId, fallbackLangId)
        {
            InstanceId = instanceId;
        }

        public ProcessInstanceIdentifier(ProcessIdentifier pid, string instanceId) : base(pid)
        {
            InstanceId = instanceId;
        }

        public ValidationResponse Validate(string prefix = "")
        {
            // The base checks run first, so one response carries their errors plus the InstanceId
            // check.
            ValidationResponse response = base.Validate(prefix);
            response.CheckRequired("InstanceId", InstanceId);
            return response;
        }

        public override string ToString()
        {
            return base.ToString() + ", InstanceId = " + InstanceId;
        }
    }
}
