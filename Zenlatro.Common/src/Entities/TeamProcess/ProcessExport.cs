/*
 * Bundles a process with its set of roles for export; Validate requires Process to be present and
 * valid and leaves Roles unchecked.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessExport : IValidatable
    {
        public Process Process { get; set; }

        public ISet<ProcessRole> Roles { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();
            vr.CheckRequiredAndValid(nameof(Process), Process);

            return vr;
        }
    }
}
