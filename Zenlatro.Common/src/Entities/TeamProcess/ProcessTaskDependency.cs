/*
 * Describes when a task starts, based on the statuses of prior tasks. Validate requires a status
 * and a condition set, checks each condition, and quietly clears AllowAutoApprove unless the
 * target status is Open.
 */
using System.Collections.Generic;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Entities.Rest;
using System.Diagnostics.Tracing;
using Zenlatro.Common.Enums.TeamProcess;

namespace Zenlatro.Common.Entities.TeamProcess;

/// <summary>
/// Definae when to start this task based on prior task statuses
/// </summary>
public class ProcessTaskDependency : IValidatable
{
    public ISet<ProcessTaskDependencyCondition>? Conditions { get; set; }
    public ProcessTaskStatus TaskStatus { get; set; }
    public bool AllowAutoApprove { get; set; }

    public ValidationResponse Validate(string prefix = "")
    {
        var vr = new ValidationResponse();
        if (vr.CheckRequired(prefix + nameof(TaskStatus), TaskStatus))
        {
            // Auto-approve is kept only for the Open status; otherwise it is switched off without
            // recording an error.
            if (AllowAutoApprove &&
                !(ProcessTaskStatus.Open == TaskStatus))
            {
                AllowAutoApprove = false;
            }
        }            
        if (vr.CheckRequired(prefix + nameof(Conditions), Conditions))
        {
            foreach(var c in Conditions!)
            {
                // The condition's ToString is used in the field path.
                vr.CheckRequiredAndValid($"{prefix}.Condition.{c}", c);
            }
        }
        return vr;
    }
}
