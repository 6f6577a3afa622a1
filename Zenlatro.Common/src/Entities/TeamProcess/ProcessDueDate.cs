using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.TeamProcess;

/// <summary>
/// Defines the due date for a TeamProcess instance.
/// Specify and absolute date-time, or relative time from when the process starts, or both.
/// If both are provided, then the actual due date will be the SOONER of the two.
/// </summary>
public class ProcessDueDate : IValidatable
{
    public float DaysDueFromProcessStart { get; set; } = 0;

    private DateTime? _dueDate = null;

    public DateTime? DueDate
    {
        get => _dueDate;
        set => _dueDate = value;
    }

    public ValidationResponse Validate(string prefix = "")
    {
        var vr = new ValidationResponse();
        // Having no due condition at all is valid, so the check below can never fail once this
        // return is passed.
        if (DaysDueFromProcessStart <= 0 && !DueDate.HasValue) return vr;
        vr.CheckIsTrue(DaysDueFromProcessStart > 0 || DueDate.HasValue, "",
            "at least one over due condition can be provided");
        return vr;
    }

    public bool IsOverDue(DateTime instanceCreatedDateUtc)
    {
        var now = DateTime.UtcNow;
        var dd = ActualDueDate(instanceCreatedDateUtc);
        return dd != null && now > dd;
    }

    public DateTime? ActualDueDate(DateTime instanceCreatedDateUtc)
    {
        DateTime? dueDate = null;
        if (!DueDate.HasValue && DaysDueFromProcessStart <= 0)
        {
            return null; // no overdue condition provided
        }

        if (DueDate.HasValue)
        {
            if (DaysDueFromProcessStart > 0)
            {
                // The sooner date wins; e.g. created Jan 1 with 10 days and DueDate Jan 5 gives
                // Jan 5.
                var dueInDays = instanceCreatedDateUtc.AddDays(DaysDueFromProcessStart);
                dueDate = dueInDays < DueDate.Value ? dueInDays : DueDate;
            }
            else dueDate = DueDate;
        }
        else
        {
            dueDate = instanceCreatedDateUtc.AddDays(DaysDueFromProcessStart);
        }

        return dueDate;
    }
}

/// <summary>
/// Defines the due date for a TeamProcess instance.
/// Specify and absolute date-time, or relative time from when the open-time, or from when the process started.
/// Specify an over due this task condition, over due time or EITHER
/// over due time specified will be the soonest of:
///   a) absolute date-time - the specified SharePoint-Front-Matter property value date-time - or clock date-time
///   b) a relative date time from when the task opened
///   c) a relative date time from when the task (root) was started
/// </summary>
public class ProcessTaskDueDate : ProcessDueDate, IValidatable
{
    public float DaysDueFromOpen { get; set; } = 0;

    /// <summary>
    /// The name of the property that has a DueDate value to use for this task.
    /// </summary>
    public string? DueDatePropertyName { get; set; }

    public new ValidationResponse Validate(string prefix = "")
    {
        var vr = new ValidationResponse();
        vr.CheckIsTrue(DaysDueFromOpen > 0 || DaysDueFromProcessStart > 0 || DueDate != null || DueDatePropertyName != null, "",
            "At least 1 over due condition must be provided");
        // Null-forgiving here relies on IsNullOrEmpty accepting null; an empty name is normalised
        // to null.
        if (DueDatePropertyName!.IsNullOrEmpty()) DueDatePropertyName = null;
        return vr;
    }

    public DateTime? ActualDueDate(DateTime instanceStartUtc, DateTime? openStartUtc, string? propStartUtc = null)
    {
        var processDate = ActualDueDate(instanceStartUtc);

        var useDaysFromOpen = DaysDueFromOpen > 0 && openStartUtc.HasValue;

        var dueDateUtc = DateTime.UtcNow;

        // change from the date format to datetime format
        // due date of 00:00 always has an issue with time-zone conversions, so make it EOD UTC
        if (!propStartUtc.IsNullOrEmpty() && propStartUtc!.Length == 10)
        {
            propStartUtc += "T23:59:59";
        }

        // An unparsable property value is ignored rather than reported.
        var usePropertyDueDate = !propStartUtc.IsNullOrEmpty()
            && DateTime.TryParseExact(propStartUtc!, MultilingualCustomProperty.DateTimeFormats,
                                        DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out dueDateUtc);

        if (!useDaysFromOpen && !usePropertyDueDate) return processDate;

        DateTime? calcDate = null;

        if (useDaysFromOpen) calcDate = openStartUtc!.Value.AddDays(DaysDueFromOpen);
        if (usePropertyDueDate && (calcDate == null || dueDateUtc < calcDate.Value))
        {
            calcDate = dueDateUtc;
        }

        // Returns the sooner of the process-level date and the task date, or whichever one exists;
        // e.g. process Jan 10 and task Jan 8 gives Jan 8.
        return processDate != null && !(calcDate != null && calcDate.Value < processDate)
            ? processDate
            : calcDate;
    }
}
