/*
 * Holds the shared vocabulary and building blocks for team process repositories: constant property
 * keys, task ids and names, and notification templates. It also holds prebuilt scheduled requests
 * that describe a static method to invoke by assembly, type and method name, with "{{...}}"
 * placeholder arguments. Helper methods parse, label and check task statuses, write quoted CSV,
 * and rebuild a user from prefixed property values. The corporate message helpers work in pairs:
 * AddCorporateMessageDeliveryProperty adds a YES/NO choice property to the draft and rework tasks,
 * and BuildCorporateMessageDeliveryTask builds an automated task whose dependencies test that same
 * property. The static constructor builds every request once, and its ordering matters.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.Scheduler;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Enums.TeamProcess;

namespace Zenlatro.Common.Entities.TeamProcess
{
  /// <summary>
  /// Utilities commonly consumed by repository implementations across 'implementations' of Team Processes.
  /// </summary>
  public abstract class TeamProcessUtils
  {
    #region Properties
    /// <summary>
    /// Keys for process custom properties; being const, their values are compiled into calling
    /// assemblies, so changing one needs those callers to be rebuilt too.
    /// </summary>
    public const string ScorePropertyName = "SCORE$";
    public const string ScoreRangePropertyName = "SCORE$RANGE";
    public const string ListIdPropertyName = "LIST_ID";
    public const string ListNamePropertyName = "LIST_NAME";
    public const string ItemIdPropertyName = "ITEM_ID";
    public const string ItemTitlePropertyName = "ITEM_TITLE";
    public const string ItemViewUrlPropertyName = "ITEM_VIEW_URL";
    public const string LanguageIdPropertyName = "LANGUAGE_ID";
    public const string LanguageChoicePropertyName = "LANGUAGE_CHOICE";
    public const string SiteUrlPropertyName = "SITE_URL";
    public const string CreatedByPropertyName = "CREATED_BY";
    public const string CreatedDatePropertyName = "CREATED_DATE";
    public const string ModifiedByPropertyName = "MODIFIED_BY";
    public const string ModifiedDatePropertyName = "MODIFIED_DATE";
    public const string ReviewerCommentsPropertySuffix = "_REVIEW";
    #endregion
    #region Tasks
    /// <summary>
    /// The Send*TaskId values are the switch labels in BuildCorporateMessageDeliveryTask and become
    /// the built task's Id; the matching *TaskName values become its display name and most of the
    /// delivery property labels.
    /// </summary>
    public const string DraftTaskId = "DRAFT";
    public const string DraftTaskName = "Draft";
    public const string ReworkTaskId = "REWORK";
    public const string ReworkTaskName = "Rework";
    public const string SendSmsTaskId = "SENDSMS";
    public const string SendSmsTaskName = "Send SMS";
    public const string SendEmailsTaskId = "SENDEMAILS";
    public const string SendEmailsTaskName = "Send Emails";
    public const string SendNotificationsTaskId = "SENDNOTIFICATIONS";
    public const string SendNotificationsTaskName = "Send Notifications";
    public const string SendPushNotificationTaskId = "SENDPUSHNOTIFICATION";
    public const string SendPushNotificationTaskName = "Send Push Notification";
    public const string SendTeamsTaskId = "SENDTEAMS";
    public const string SendTeamsTaskName = "Send To Teams";
    public const string CollectMetricsTaskId = "COLLECTMETRICS";
    public const string CollectMetricsTaskName = "Collect Metrics";
    /// <summary>
    /// Doubles as the ErrorProperty of every wrapped automated request below and as the optional
    /// "O" property that each built delivery task exposes in its working message.
    /// </summary>
    public const string ResponsePropertyName = "RESPONSE";
    #endregion
    #region Tasks Templates

    /// <summary>
    /// Placeholders use the same double-brace syntax as the method parameter values in the
    /// scheduled requests below.
    /// </summary>
    public const string DefaultTaskOpenedNotificationMessage = "{{Process.Name}}.{{Task.Name}}: needs to be assigned and worked";
    public const string DefaultTaskWorkNotificationMessage = "{{Process.Name}}.{{Task.Name}}: needs to be worked";
    public const string DefaultTaskAssignedNotificationMessage = "{{Process.Name}}.{{Task.Name}}: has been assigned to you to complete";
    public const string DefaultTaskCompletedNotificationMessage = "{{Process.Name}}.{{Task.Name}}: has been completed";
    public const string DefaultTaskDueNotificationMessage = "{{Process.Name}}.{{Task.Name}}: needs to be completed";
    public const string DefaultInstanceNotificationMessage = "{{Process.Name}} is {{Instance.Status}}";
    /// <summary>
    /// In a .NET custom format, T and Z are not specifiers and are copied literally, so the Z is
    /// written even for a non-UTC value; ffffff gives six fractional-second digits.
    /// </summary>
    public const string UtcDateTimeFormat = "yyyy-MM-ddTHH:mm:ss.ffffffZ"; // round trip timestamp with a Z at the end to simulate a UTC Date

    #endregion
    #region Identity Ids

    /// <summary>
    /// Every named ProcessType member, filled once by the static constructor; IsProcessTypeValid
    /// tests against it.
    /// </summary>
    public static readonly HashSet<ProcessType> ProcessTypes;

    #endregion
    #region CoPilot Automated Task Definitions

    /// <summary>
    /// Assigned at the very start of the static constructor, because every request below reads them
    /// for ExpiresAfterCompletionSeconds; assigned any later, those requests would capture 0.
    /// </summary>
    public static readonly int TwoDaysSecs;
    public static readonly int ThirtyDaysSecs;

    /// <summary>
    /// Unlike the task requests, this and CompletePimExportRequest set no parameter values or types
    /// and do not use the process task wrapper.
    /// </summary>
    public static readonly ScheduledRequest TaskTicklerScheduledRequest;

    public static readonly ScheduledRequest CompletePimExportRequest;

    // Corporate Messages
    public static readonly ScheduledRequest AutomatedTaskSendCorporateMessageNotifications;
    /// <summary>
    /// Five of these corporate requests are selected by task id in
    /// BuildCorporateMessageDeliveryTask; SiteAlerts and CollectCorporateMessageMetrics are not
    /// among its cases.
    /// </summary>
    public static readonly ScheduledRequest AutomatedTaskSendCorporateMessageEmails;
    public static readonly ScheduledRequest AutomatedTaskSendCorporateMessageSms;
    public static readonly ScheduledRequest AutomatedTaskSendCorporateMessagePushNotification;
    public static readonly ScheduledRequest AutomatedTaskSendCorporateMessageTeams;
    public static readonly ScheduledRequest AutomatedTaskSendCorporateMessageSiteAlerts;
    public static readonly ScheduledRequest AutomatedTaskCollectCorporateMessageMetrics;

    public static readonly ScheduledRequest AutomatedTaskSendEmailNewsletter;

    // default tasks that can be created for a process
    public static readonly ScheduledRequest AutomatedTaskSendEmail;
    public static readonly ScheduledRequest AutomatedTaskWait;
    public static readonly ScheduledRequest AutomatedTaskSendNotification;
    public static readonly ScheduledRequest AutomatedTaskDoWhile;
    /// <summary>
    /// Holds only the four generic tasks (email, notification, wait, do-while); the corporate
    /// message and newsletter requests are not in it.
    /// </summary>
    public static readonly ISet<ScheduledRequest> DefaultAutomatedTasks;

    #endregion

    /// <summary>
    /// An explicit static constructor runs once, on first use of a static field or method; reading
    /// a const does not trigger it, since consts are inlined.
    /// </summary>
    static TeamProcessUtils()
    {
      // 2 × 24 × 60 × 60 = 172,800 seconds; the thirty-day value is 30 × 86,400 = 2,592,000
      // seconds.
      TwoDaysSecs = 2 * 24 * 60 * 60;
      ThirtyDaysSecs = 30 * 24 * 60 * 60;

      // Enum.GetValues lists every defined member; members that share a numeric value collapse
      // into one entry in the set.
      ProcessTypes = Enum.GetValues(typeof(ProcessType)).Cast<ProcessType>().ToHashSet();

      // MethodParameterValues and MethodParameterTypes are matched by position, so both arrays
      // must keep the same length and order; here there are five strings, all of them
      // "{{Property.X}}" placeholders read from process properties.
      AutomatedTaskSendEmail = new ScheduledRequest
      {
        MethodRequest = new MethodCall
        {
          AssemblyPath = "Zenlatro.AzureFunctions.Core.dll",
          TypePath = "Zenlatro.AzureFunctions.Core.Processor.TeamProcess.TeamProcessUtility",
          MethodName = "SendEmail",
          MethodParameterValues = new object[]
          {
            "{{Property.EMAIL_FROM}}", // from
            "{{Property.EMAIL_TO}}", // to
            "{{Property.EMAIL_CC}}", // cc
            "{{Property.EMAIL_SUBJECT}}", // subject
            "{{Property.EMAIL_BODY}}" // body
          },
          MethodParameterTypes = new[]
          {
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName
          },
          IsMethodStatic = true,
          MaxTries = 1
        },
        UseProcessTaskWrapper = true,
        ProcessTask = new ProcessTaskWrapperData{
          ErrorProperty = ResponsePropertyName
        },
        Name = "SEND_EMAIL",
        Description = "Send email. Separate properties for 'To' (comma-delimited list of mail addresses) and 'Cc' (optional, comma-delimited list of mail addresses) recipients. 'From' defaults to DoNotReply",
        ExpiresAfterCompletionSeconds = TwoDaysSecs
      };

      // One string argument, the NOTIFICATION property; failures are reported through the RESPONSE
      // property set as ErrorProperty.
      AutomatedTaskSendNotification = new ScheduledRequest
      {
        MethodRequest = new MethodCall
        {
          AssemblyPath = "Zenlatro.AzureFunctions.Core.dll",
          TypePath = "Zenlatro.AzureFunctions.Core.Processor.TeamProcess.TeamProcessUtility",
          MethodName = "SendNotification",
          MethodParameterValues = new object[]
          {
            "{{Property.NOTIFICATION}}" // notification payload to send
          },
          MethodParameterTypes = new[]
          {
            typeof(string).FullName
          },
          IsMethodStatic = true,
          MaxTries = 1
        },
        UseProcessTaskWrapper = true,
        ProcessTask = new ProcessTaskWrapperData{
          ErrorProperty = ResponsePropertyName
        },
        Name = "SEND_NOTIFICATION",
        Description = "Send a notification. Provide JSON for a notification; typically built by the widget callback",
        ExpiresAfterCompletionSeconds = TwoDaysSecs
      };

      // Calls NoOp with zero-length parameter arrays rather than leaving them unset, so the value
      // and type lists still agree at arity zero.
      AutomatedTaskWait = new ScheduledRequest
      {
        MethodRequest = new MethodCall
        {
          AssemblyPath = "Zenlatro.AzureFunctions.Core.dll",
          TypePath = "Zenlatro.AzureFunctions.Core.Processor.TeamProcess.TeamProcessUtility",
          MethodName = "NoOp",
          MethodParameterValues = new object[0],
          MethodParameterTypes = new string[0],
          IsMethodStatic = true,
          MaxTries = 1
        },
        UseProcessTaskWrapper = true,
        ProcessTask = new ProcessTaskWrapperData{
          ErrorProperty = ResponsePropertyName
        },
        Name = "WAIT",
        Description = "Pause the start of remaining tasks for a period of time",
        ExpiresAfterCompletionSeconds = TwoDaysSecs
      };

      // ActionPropertyMapping maps ITERATION and IS_DO_WHILE_DONE_YN onto properties of the same
      // names; these are the two of the four parameters that the loop reads back and writes.
      AutomatedTaskDoWhile = new ScheduledRequest
      {
        MethodRequest = new MethodCall
        {
          AssemblyPath = "Zenlatro.AzureFunctions.Core.dll",
          TypePath = "Zenlatro.AzureFunctions.Core.Processor.TeamProcess.TeamProcessUtility",
          MethodName = "DoWhile",
          MethodParameterValues = new object[]
          {
            "{{Property.ITERATION}}", // iteration property
            "{{Property.MAX_ITERATIONS}}", // max iterations (optional; set this or 'do until')
            "{{Property.DO_UNTIL}}", // do until (optional; set this or 'max iterations' - UTC date time)
            "{{Property.IS_DO_WHILE_DONE_YN}}" // do while done property (YES, iterate; NO, done); use to wire up loop
          },
          MethodParameterTypes = new[]
          {
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName
          },
          IsMethodStatic = true,
          MaxTries = 1
        },
        UseProcessTaskWrapper = true,
        ProcessTask = new ProcessTaskWrapperData
        {
          ErrorProperty = ResponsePropertyName,
          ActionPropertyMapping = new Dictionary<string, string>
          {
            { "ITERATION", "ITERATION" },
            { "IS_DO_WHILE_DONE_YN", "IS_DO_WHILE_DONE_YN" }
          }
        },
        Name = "DO_WHILE",
        Description = "Set up a loop to repeat tasks. Use IS_DO_WHILE_DONE_YN choice property to wire up loop (NO -> repeat steps, YES -> exit loop). Can use MAX_ITERATIONS or DO_UNTIL (UTC date time) to exit loop",
        ExpiresAfterCompletionSeconds = TwoDaysSecs
      };

      // Built only after the four default requests have been assigned; placed earlier, the set
      // would be filled with nulls.
      DefaultAutomatedTasks = new HashSet<ScheduledRequest> { AutomatedTaskSendEmail, AutomatedTaskSendNotification, AutomatedTaskWait, AutomatedTaskDoWhile };

      // No Description and no ProcessTask wrapper data, since UseProcessTaskWrapper is false.
      TaskTicklerScheduledRequest = new ScheduledRequest
      {
        ExpiresAfterCompletionSeconds = TwoDaysSecs,
        Name = "SEND_TASK_TICKLER_NOTIFICATION",
        UseProcessTaskWrapper = false,
        MethodRequest = new MethodCall
        {
          AssemblyPath = "Zenlatro.AzureFunctions.Core.dll",
          TypePath = "Zenlatro.AzureFunctions.Core.Processor.TeamProcess.TeamProcessUtility",
          MethodName = "SendTaskTicklerNotification",
          IsMethodStatic = true,
          MaxTries = 1
        }
      };

      CompletePimExportRequest = new ScheduledRequest
      {
        ExpiresAfterCompletionSeconds = TwoDaysSecs,
        Name = "COMPLETE_PIM_EXPORT",
        UseProcessTaskWrapper = false,
        MethodRequest = new MethodCall
        {
          AssemblyPath = "Zenlatro.AzureFunctions.Core.dll",
          TypePath = "Zenlatro.AzureFunctions.Core.Processor.TeamProcess.TeamProcessUtility",
          MethodName = "CompletePimExport",
          IsMethodStatic = true,
          MaxTries = 1
        }
      };

      // The corporate message requests take instance and task placeholders instead of property
      // placeholders, do not use the wrapper, and expire after thirty days.
      AutomatedTaskSendCorporateMessageNotifications = new ScheduledRequest
      {
        MethodRequest = new MethodCall
        {
          AssemblyPath = "Zenlatro.AzureFunctions.Core.dll",
          TypePath = "Zenlatro.AzureFunctions.Core.Processor.TeamProcess.TeamProcessUtility",
          MethodName = "SendCorporateMessageNotifications",
          MethodParameterValues = new object[]
          {
            "{{Instance.ProcessId}}",
            "{{Instance.Id}}",
            "{{Task.Id}}",
            "{{Task.Authorization}}"
          },
          MethodParameterTypes = new[]
          {
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName
          },
          IsMethodStatic = true,
          MaxTries = 1
        },
        UseProcessTaskWrapper = false,
        Name = "SEND_CORPORATE_MESSAGE_NOTIFICATIONS",
        ExpiresAfterCompletionSeconds = ThirtyDaysSecs
      };

      AutomatedTaskSendCorporateMessageEmails = new ScheduledRequest
      {
        MethodRequest = new MethodCall
        {
          AssemblyPath = "Zenlatro.AzureFunctions.Core.dll",
          TypePath = "Zenlatro.AzureFunctions.Core.Processor.TeamProcess.TeamProcessUtility",
          MethodName = "SendCorporateMessageEmails",
          MethodParameterValues = new object[]
          {
            "{{Instance.ProcessId}}",
            "{{Instance.Id}}",
            "{{Task.Id}}",
            "{{Task.Authorization}}"
          },
          MethodParameterTypes = new[]
          {
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName
          },
          IsMethodStatic = true,
          MaxTries = 1
        },
        UseProcessTaskWrapper = false,
        Name = "SEND_CORPORATE_MESSAGE_EMAILS",
        ExpiresAfterCompletionSeconds = ThirtyDaysSecs
      };

      AutomatedTaskSendCorporateMessageSms = new ScheduledRequest
      {
        MethodRequest = new MethodCall
        {
          AssemblyPath = "Zenlatro.AzureFunctions.Core.dll",
          TypePath = "Zenlatro.AzureFunctions.Core.Processor.TeamProcess.TeamProcessUtility",
          MethodName = "SendCorporateMessageSms",
          MethodParameterValues = new object[]
          {
            "{{Instance.ProcessId}}",
            "{{Instance.Id}}",
            "{{Task.Id}}",
            "{{Task.Authorization}}"
          },
          MethodParameterTypes = new[]
          {
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName
          },
          IsMethodStatic = true,
          MaxTries = 1
        },
        UseProcessTaskWrapper = false,
        Name = "SEND_CORPORATE_MESSAGE_SMS",
        ExpiresAfterCompletionSeconds = ThirtyDaysSecs
      };

      AutomatedTaskSendCorporateMessagePushNotification = new ScheduledRequest
      {
        MethodRequest = new MethodCall
        {
          AssemblyPath = "Zenlatro.AzureFunctions.Core.dll",
          TypePath = "Zenlatro.AzureFunctions.Core.Processor.TeamProcess.TeamProcessUtility",
          MethodName = "SendCorporateMessagePushNotification",
          MethodParameterValues = new object[]
          {
            "{{Instance.ProcessId}}",
            "{{Instance.Id}}",
            "{{Task.Id}}",
            "{{Task.Authorization}}"
          },
          MethodParameterTypes = new[]
          {
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName
          },
          IsMethodStatic = true,
          MaxTries = 1
        },
        UseProcessTaskWrapper = false,
        Name = "SEND_CORPORATE_MESSAGE_PUSH_NOTIFICATION",
        ExpiresAfterCompletionSeconds = ThirtyDaysSecs
      };

      // Differs from its siblings: three arguments with no Task.Authorization, and it uses the
      // wrapper with RESPONSE as ErrorProperty.
      AutomatedTaskSendCorporateMessageSiteAlerts = new ScheduledRequest
      {
        MethodRequest = new MethodCall
        {
          AssemblyPath = "Zenlatro.AzureFunctions.Core.dll",
          TypePath = "Zenlatro.AzureFunctions.Core.Processor.TeamProcess.TeamProcessUtility",
          MethodName = "SendCorporateMessageSiteAlerts",
          MethodParameterValues = new object[]
          {
            "{{Instance.ProcessId}}",
            "{{Instance.Id}}",
            "{{Task.Id}}"
          },
          MethodParameterTypes = new[]
          {
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName
          },
          IsMethodStatic = true,
          MaxTries = 1
        },
        Name = "SEND_CORPORATE_MESSAGE_SITE_ALERTS",
        ExpiresAfterCompletionSeconds = ThirtyDaysSecs,
        UseProcessTaskWrapper = true,
        ProcessTask = new ProcessTaskWrapperData{
          ErrorProperty = ResponsePropertyName
        },
      };

      // Uses the wrapper and the two-day expiry, unlike the thirty-day delivery requests.
      AutomatedTaskCollectCorporateMessageMetrics = new ScheduledRequest
      {
        MethodRequest = new MethodCall
        {
          AssemblyPath = "Zenlatro.AzureFunctions.Core.dll",
          TypePath = "Zenlatro.AzureFunctions.Core.Processor.TeamProcess.TeamProcessUtility",
          MethodName = "CollectCorporateMessageMetrics",
          MethodParameterValues = new object[]
          {
            "{{Instance.ProcessId}}",
            "{{Instance.Id}}",
            "{{Task.Id}}",
            "{{Task.Authorization}}"
          },
          MethodParameterTypes = new[]
          {
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName
          },
          IsMethodStatic = true,
          MaxTries = 1
        },
        Name = "COLLECT_CORPORATE_MESSAGE_METRICS",
        ExpiresAfterCompletionSeconds = TwoDaysSecs,
        UseProcessTaskWrapper = true,
        ProcessTask = new ProcessTaskWrapperData{
          ErrorProperty = ResponsePropertyName
        },
      };

      AutomatedTaskSendEmailNewsletter = new ScheduledRequest
      {
        MethodRequest = new MethodCall
        {
          AssemblyPath = "Zenlatro.AzureFunctions.Core.dll",
          TypePath = "Zenlatro.AzureFunctions.Core.Processor.TeamProcess.TeamProcessUtility",
          MethodName = "SendEmailNewsletter",
          MethodParameterValues = new object[]
          {
            "{{Instance.ProcessId}}",
            "{{Instance.Id}}",
            "{{Task.Id}}",
            "{{Task.Authorization}}"
          },
          MethodParameterTypes = new[]
          {
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName
          },
          IsMethodStatic = true,
          MaxTries = 1
        },
        UseProcessTaskWrapper = false,
        Name = "SEND_EMAIL_NEWSLETTER",
        ExpiresAfterCompletionSeconds = ThirtyDaysSecs
      };

      // Assigned last, but already in place before BuildCorporateMessageDeliveryTask can run,
      // because that method is static and triggers this constructor first.
      AutomatedTaskSendCorporateMessageTeams = new ScheduledRequest
      {
        MethodRequest = new MethodCall
        {
          AssemblyPath = "Zenlatro.AzureFunctions.Core.dll",
          TypePath = "Zenlatro.AzureFunctions.Core.Processor.TeamProcess.TeamProcessUtility",
          MethodName = "SendCorporateMessageTeams",
          MethodParameterValues = new object[]
          {
            "{{Instance.ProcessId}}",
            "{{Instance.Id}}",
            "{{Task.Id}}",
            "{{Task.Authorization}}"
          },
          MethodParameterTypes = new[]
          {
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName,
            typeof(string).FullName
          },
          IsMethodStatic = true,
          MaxTries = 1
        },
        UseProcessTaskWrapper = false,
        Name = "SEND_CORPORATE_MESSAGE_TEAMS",
        ExpiresAfterCompletionSeconds = ThirtyDaysSecs
      };
    }

    #region Asserts

    /// <summary>
    /// Guard for edits that require an inactive process; with action "delete" the message reads
    /// "you can't delete an active process; first deactivate it".
    /// </summary>
    public static void AssertInactive(bool isActive, string action)
    {
      if (isActive)
      {
        throw new ApiException(ValidationResponse.InvalidState("IsActive", $"you can't {action} an active process; first deactivate it"));
      }
    }

    #endregion

    #region ProcessType

    /// <summary>
    /// Four types allow a review step.
    /// </summary>
    public static bool DoesProcessTypeUseReview(ProcessType pt)
    {
      return ProcessType.FormApproval == pt || ProcessType.ContentApproval == pt || ProcessType.CorporateMessaging == pt || ProcessType.EmailNewsletter == pt;
    }

    /// <summary>
    /// Only FormApproval requires review, so a true result here always comes with a true result
    /// from DoesProcessTypeUseReview.
    /// </summary>
    public static bool MustProcessTypeUseReview(ProcessType pt)
    {
      return ProcessType.FormApproval == pt;
    }

    /// <summary>
    /// Catches integers cast to ProcessType that name no member; for example (ProcessType)999 is
    /// not in the set and returns false.
    /// </summary>
    public static bool IsProcessTypeValid(ProcessType pt)
    {
      return ProcessTypes.Contains(pt);
    }

    /// <summary>
    /// Most cases return the enum name, but CorporateMessaging and EmailNewsletter return different
    /// strings, so callers cannot rely on the label equalling ToString().
    /// </summary>
    public static string ProcessTypeLabel(ProcessType pt)
    {
      switch (pt)
      {
        case ProcessType.Poll:
        case ProcessType.Survey:
        case ProcessType.Form:
        {
          return pt.ToString();
        }
        case ProcessType.FormApproval:
        {
          return "FormApproval";
        }
        case ProcessType.ContentApproval:
        {
          return "ContentApproval";
        }
        case ProcessType.Sequential:
        {
          return "Sequential";
        }
        case ProcessType.Unordered:
        {
          return "Unordered";
        }
        case ProcessType.Custom:
        {
          return "Custom";
        }
        case ProcessType.CorporateMessaging:
        {
          return "BroadcastCenterMessageType";
        }
        case ProcessType.Wizard:
        {
          return "Wizard";
        }
        case ProcessType.AwardsCampaign:
        {
          return "AwardsCampaign";
        }
        case ProcessType.EmailNewsletter:
        {
          return "BroadcastCenterEmailNewsletterType";
        }
        default:
        {
          // For an undefined value, ToString() gives the number itself, so (ProcessType)999 yields
          // "999".
          return pt.ToString();
        }
      }
    }

    #endregion
    #region TaskStatus

    /// <summary>
    /// Derives a TaskStatus from a String, Number
    /// </summary>
    /// <param name="status">
    /// the status
    /// </param>
    /// <returns>
    /// the status
    /// </returns>
    public static ProcessTaskStatus TaskStatusFor(string status)
    {
      // Empty or null input fails here, before ToUpper could throw on null.
      Validator.AssertNotEmpty(nameof(status), status, false);

      // Upper-casing makes names case-insensitive, so "open", "Open" and "2" all map to Open;
      // numbers 1 to 5 are accepted as alternatives to the names.
      switch (status.ToUpper())
      {
        case "WAITING":
        case "1":
        {
          return ProcessTaskStatus.Waiting;
        }
        case "OPEN":
        case "2":
        {
          return ProcessTaskStatus.Open;
        }
        case "REJECTED":
        case "3":
        {
          return ProcessTaskStatus.Rejected;
        }
        case "COMPLETED":
        case "4":
        {
          return ProcessTaskStatus.Completed;
        }
        case "SKIPPED":
        case "5":
        {
          return ProcessTaskStatus.Skipped;
        }
        default:
        {
          // Anything else, such as "6" or "closed", throws a bad request with the text "6 is
          // invalid Process Task Status".
          throw new ApiException(ValidationResponse.BadRequest(nameof(status), status + " is invalid Process Task Status"));
        }
      }
    }

    public static ISet<ProcessTaskStatus> TaskStatusesFor(ICollection<string> statuses)
    {
      // Null or empty input returns null rather than an empty set, so callers must check for null.
      if (Validator.IsNullOrEmpty(statuses))
      {
        return null;
      }

      // Duplicates collapse: ["open", "2", "OPEN"] yields {Open}. One invalid entry makes
      // TaskStatusFor throw, and no partial set is returned.
      ISet<ProcessTaskStatus> res = new HashSet<ProcessTaskStatus>(statuses.Count);
      foreach (var s in statuses)
      {
        res.Add(TaskStatusFor(s));
      }

      return res;
    }

    /// <summary>
    /// Returns the Task Status label
    /// </summary>
    /// <param name="status">
    /// the Task Status
    /// </param>
    /// <returns>
    /// the  status label
    /// </returns>
    public static string TaskStatusLabel(ProcessTaskStatus status)
    {
      switch (status)
      {
        case ProcessTaskStatus.Waiting:
        {
          return "Waiting";
        }
        case ProcessTaskStatus.Open:
        {
          return "Open";
        }
        case ProcessTaskStatus.Rejected:
        {
          return "Rejected";
        }
        case ProcessTaskStatus.Completed:
        {
          return "Completed";
        }
        case ProcessTaskStatus.Skipped:
        {
          return "Skipped";
        }
        default:
        {
          // Undefined enum values fall back to their number.
          return status.ToString();
        }
      }
    }

    public static string InstanceStatusLabel(ProcessInstanceStatus status)
    {
      switch (status)
      {
        case ProcessInstanceStatus.Open:
        {
          return "Open";
        }
        case ProcessInstanceStatus.Canceled:
        {
          return "Canceled";
        }
        case ProcessInstanceStatus.Completed:
        {
          return "Completed";
        }
        default:
        {
          // Undefined enum values fall back to their number.
          return status.ToString();
        }
      }
    }

    #endregion
    #region StatusChange

    /// <summary>
    /// Asserts Valid status change for a task.
    /// </summary>
    /// <param name="taskType">
    /// the Task type
    /// </param>
    /// <param name="taskName">
    /// the name of the task (for exception message)
    /// </param>
    /// <param name="currentStatus">
    /// the current status
    /// </param>
    /// <param name="newStatus">
    /// the new status
    /// </param>
    public static void AssertValidStatusChange(ProcessTaskType taskType, string taskName, ProcessTaskStatus currentStatus, ProcessTaskStatus newStatus)
    {
      // 'waiting' -> 'open', 'skipped'
      if (ProcessTaskStatus.Waiting == currentStatus)
      {
        // From Waiting only Open and Skipped are allowed; Waiting to Completed, for example, falls
        // through to the throw.
        if (ProcessTaskStatus.Open == newStatus || ProcessTaskStatus.Skipped == newStatus)
        {
          return;
        }
      }
      // 'open' -> 'waiting', 'completed', 'rejected' (review, only; updating comments), 'skipped'
      else if (ProcessTaskStatus.Open == currentStatus)
      {
        // Rejected is reachable only for a ReviewTask, so an automated task going from Open to
        // Rejected throws.
        if (ProcessTaskStatus.Completed == newStatus || ProcessTaskStatus.Skipped == newStatus || ProcessTaskStatus.Waiting == newStatus
            || (ProcessTaskStatus.Rejected == newStatus && ProcessTaskType.ReviewTask == taskType))
        {
          return;
        }
      }
      // 'completed'/'skipped'/'rejected' review -> 'open' (for rework task), 'waiting' (rework, setting a dependency to complete - state doesn't change)
      else if (ProcessTaskStatus.Completed == currentStatus || ProcessTaskStatus.Skipped == currentStatus || ProcessTaskStatus.Rejected == currentStatus)
      {
        // Any closed status can reopen or return to Waiting, but cannot move directly to another
        // closed status.
        if (ProcessTaskStatus.Open == newStatus || ProcessTaskStatus.Waiting == newStatus)
        {
          return;
        }
      }

      // Every pair not returned above lands here, including a same-status move such as Open to
      // Open; the message reads like "the Draft task can not move from Waiting to Completed".
      throw new ApiException(ValidationResponse.BadRequest("status", "the " + taskName + " task can not move from " + TaskStatusLabel(currentStatus) + " to " + TaskStatusLabel(newStatus)));
    }

    /// <summary>
    /// Returns TRUE if the status is a 'closed' status (the task can be 'assessed' by a task dependency)
    /// </summary>
    /// <param name="status">
    /// the Task Status
    /// </param>
    /// <returns>
    /// TRUE if it is a closed status
    /// </returns>
    public static bool IsStatusClosed(ProcessTaskStatus status)
    {
      // Skipped counts as closed here but not as completed in IsStatusCompleted, so dependency
      // checks treat a skipped task as finished.
      return ProcessTaskStatus.Completed == status || ProcessTaskStatus.Rejected == status || ProcessTaskStatus.Skipped == status;
    }

    /// <summary>
    /// Returns TRUE if the status is a 'complete' status (and movement enables some other actions).
    /// </summary>
    /// <param name="status">
    /// the Task Status
    /// </param>
    /// <returns>
    /// TRUE if it is a 'completed' status
    /// </returns>
    public static bool IsStatusCompleted(ProcessTaskStatus status)
    {
      // Rejected counts as completed alongside Completed; Skipped does not.
      return ProcessTaskStatus.Completed == status || ProcessTaskStatus.Rejected == status;
    }
    #endregion

    #region CSV

    /// <summary>
    /// A single U+FEFF character; encoded as UTF-8, the resulting CSV text begins with the
    /// byte-order mark. Pass it as ToCsv's bom argument.
    /// </summary>
    public static string CsvUtf8Bom = $"{(char)0xFEFF}";

    /// <summary>
    /// Convert CSV.
    /// </summary>
    /// <param name="rows">
    /// the rows
    /// </param>
    /// <param name="header">
    /// the header; optional
    /// </param>
    /// <param name="bom">
    /// the bom; optional
    /// </param>
    /// <returns>
    /// the CSV
    /// </returns>
    public static string ToCsv(List<List<object>> rows, List<string> header = null, string bom = null)
    {
      // Writes the optional prolog first, then the optional header, then the rows; each part is
      // skipped when empty.
      var csv = new StringBuilder();

      // make sure prolog goes 1st
      if (!Validator.IsNullOrEmpty(bom, false))
      {
        // Appended before anything else, so the mark sits at the very start of the output.
        csv.Append(bom);
      }

      // header is optional
      if (!Validator.IsNullOrEmpty(header))
      {
        // The flag suppresses the separator before the first cell only: header ["A","B"] becomes
        // "A","B" with each name quoted, then a line break.
        bool prefixComma = false;
        header.ForEach(h =>
        {
          if (prefixComma)
          {
            csv.Append(",");
          }
          else
          {
            prefixComma = true;
          }

          csv.Append("\"").Append(CsvEscape(h)).Append("\"");
        });

        // AppendLine uses Environment.NewLine, so line endings follow the host platform.
        csv.AppendLine();
      }

      // rows are optional
      if (!Validator.IsNullOrEmpty(rows))
      {
        // handle non-CSV unfriendly characters
        rows.ForEach(row =>
        {
          // The flag is reset per row, so each row starts without a leading comma; rows of
          // different lengths are written as they are, without padding.
          bool prefixComma = false;
          row.ForEach(col =>
          {
            if (prefixComma)
            {
              csv.Append(",");
            }
            else
            {
              prefixComma = true;
            }

            // Every cell is quoted, numbers included, and a null cell becomes "".
            csv.Append("\"").Append(CsvEscape(col)).Append("\"");
          });

          csv.AppendLine();
        });
      }

      return csv.ToString();
    }

    /// <summary>
    /// CSV escape a value.
    /// </summary>
    /// <param name="value">
    /// the value to escape
    /// </param>
    /// <returns>
    /// the escaped value; empty string if <c>null</c>; the value itself unless string
    /// </returns>
    public static string CsvEscape(object value)
    {
      if (null == value)
      {
        return "";
      }

      // Strings pass through unchanged; other values use ToString(), which for numbers and dates
      // follows the current culture.
      var stringValue = (value as string) ?? value.ToString();
      // Quotes are doubled and line breaks removed: He said "hi" followed by CR LF becomes He said
      // ""hi"", and "a\nb" becomes "ab", with no separator left.
      return stringValue.Replace("\"", "\"\"").Replace("\n", "").Replace("\r", "");
    }

    #endregion

    public static string AddSendSmsProperty(Dictionary<string, MultilingualCustomProperty> properties, ProcessTask draftTask, ProcessTask reworkTask, List<MultilingualValidValue> yesNoVV, List<int> langIds)
    {
      // reworkTask is not validated and may be null; the other four arguments are required, and
      // yesNoVV must be non-empty.
      Validator.AssertNotNull(nameof(properties), properties, ApiException.CODE_BAD_REQUEST);
      Validator.AssertNotNull(nameof(draftTask), draftTask, ApiException.CODE_BAD_REQUEST);
      Validator.AssertNotEmpty(nameof(yesNoVV), yesNoVV, ApiException.CODE_BAD_REQUEST);
      Validator.AssertNotNull(nameof(langIds), langIds, ApiException.CODE_BAD_REQUEST);

      var propName = "SEND_SMS";
      // Returns early when the property already exists, so a repeat call adds no duplicate task
      // properties; the name is returned either way.
      if (properties.ContainsKey(propName))
      {
        return propName;
      }

      // Produces the same result as AddCorporateMessageDeliveryProperty("SEND_SMS", ...), except
      // that this method returns the property name.
      var prop = MultilingualCustomProperty.BuildProperty(propName, CustomPropertyType.Choice, langIds, "Send Sms", null);
      prop.ValidValues = yesNoVV;
      // The default key must be a key in yesNoVV; "NO" makes the SMS delivery task take its
      // Skipped dependency unless the user picks YES.
      prop.DefaultValueKey = "NO";
      properties.Add(propName, prop);

      // Both tasks receive the property with mode "R", the same mode
      // AddCorporateMessageDeliveryProperty uses.
      draftTask.Properties.Add(new ProcessTaskProperty(propName, "R"));
      // The null-conditional leaves the property off the rework task when none is given.
      reworkTask?.Properties.Add(new ProcessTaskProperty(propName, "R"));

      return propName;
    }

    public static void AddCorporateMessageDeliveryProperty(string propName, Dictionary<string, MultilingualCustomProperty> properties, ProcessTask draftTask, ProcessTask reworkTask, List<MultilingualValidValue> yesNoVV, List<int> langIds)
    {
      Validator.AssertNotEmpty(nameof(propName), propName, false);
      Validator.AssertNotNull(nameof(properties), properties, ApiException.CODE_BAD_REQUEST);
      Validator.AssertNotNull(nameof(draftTask), draftTask, ApiException.CODE_BAD_REQUEST);
      Validator.AssertNotEmpty(nameof(yesNoVV), yesNoVV, ApiException.CODE_BAD_REQUEST);
      Validator.AssertNotNull(nameof(langIds), langIds, ApiException.CODE_BAD_REQUEST);

      // This check runs before the label switch, so an unsupported name that is already a key
      // returns silently instead of throwing.
      if (properties.ContainsKey(propName))
      {
        return;
      }

      string propLabel;
      // The five accepted names must match the propName values chosen in
      // BuildCorporateMessageDeliveryTask, or the built task's dependencies test a property that
      // was never created.
      switch (propName)
      {
        case "SEND_PUSH_NOTIFICATION":
          propLabel = SendPushNotificationTaskName;
          break;
        case "SEND_SMS":
          // The SMS label is "Send Sms", which differs from SendSmsTaskName ("Send SMS").
          propLabel = "Send Sms";
          break;
        case "SEND_EMAILS":
          propLabel = SendEmailsTaskName;
          break;
        case "SEND_NOTIFICATIONS":
          propLabel = SendNotificationsTaskName;
          break;
        case "SEND_TEAMS":
          propLabel = SendTeamsTaskName;
          break;
        default:
          // Any other name, for example "SEND_SITE_ALERTS", is rejected as a bad request.
          throw new ApiException(ValidationResponse.BadRequest(nameof(propName), propName + " is not a supported Corporate Message Delivery Property"));
      }

      var prop = MultilingualCustomProperty.BuildProperty(propName, CustomPropertyType.Choice, langIds, propLabel, null);
      prop.ValidValues = yesNoVV;
      prop.DefaultValueKey = "NO";
      properties.Add(propName, prop);

      draftTask.Properties.Add(new ProcessTaskProperty(propName, "R"));
      reworkTask?.Properties.Add(new ProcessTaskProperty(propName, "R"));
    }

    /// <summary>
    /// Maps a task id to its delivery property, display name and scheduled request, then builds an
    /// automated task placed after previousTask. For example, SENDEMAILS maps to SEND_EMAILS, "Send
    /// Emails" and AutomatedTaskSendCorporateMessageEmails.
    /// </summary>
    public static ProcessTask BuildCorporateMessageDeliveryTask(string taskId, ProcessTask previousTask, List<int> langIds)
    {
      Validator.AssertNotEmpty(nameof(taskId), taskId, false);
      Validator.AssertNotNull(nameof(previousTask), previousTask, ApiException.CODE_BAD_REQUEST);
      Validator.AssertNotNull(nameof(langIds), langIds, ApiException.CODE_BAD_REQUEST);

      string propName;
      string taskName;
      ScheduledRequest sr;
      switch (taskId)
      {
        case SendPushNotificationTaskId:
          propName = "SEND_PUSH_NOTIFICATION";
          taskName = SendPushNotificationTaskName;
          sr = AutomatedTaskSendCorporateMessagePushNotification;
          break;
        case SendSmsTaskId:
          propName = "SEND_SMS";
          taskName = SendSmsTaskName;
          sr = AutomatedTaskSendCorporateMessageSms;
          break;
        case SendEmailsTaskId:
          propName = "SEND_EMAILS";
          taskName = SendEmailsTaskName;
          sr = AutomatedTaskSendCorporateMessageEmails;
          break;
        case SendNotificationsTaskId:
          propName = "SEND_NOTIFICATIONS";
          taskName = SendNotificationsTaskName;
          sr = AutomatedTaskSendCorporateMessageNotifications;
          break;
        case SendTeamsTaskId:
          propName = "SEND_TEAMS";
          taskName = SendTeamsTaskName;
          sr = AutomatedTaskSendCorporateMessageTeams;
          break;
        default:
          // Ids such as COLLECTMETRICS, DRAFT or REWORK are not delivery tasks and throw here.
          throw new ApiException(ValidationResponse.BadRequest(nameof(taskId), taskId + " is not a supported Corporate Message Delivery Task"));
      }

      // The task starts when START_TIME is due, exposes RESPONSE as an optional property, and its
      // working message binds a textarea to that property through actions.propRESPONSE.
      return new ProcessTask
      {
        Id = taskId,
        MultilingualName = TextTranslations.BuildTranslations(taskName, langIds),
        TaskType = ProcessTaskType.AutomatedTask,
        Dependencies = new List<ProcessTaskDependency>(1)
        {
          new ProcessTaskDependency
          {
            // First dependency: the task opens once previousTask is Completed and the delivery
            // property is YES.
            TaskStatus = ProcessTaskStatus.Open,
            Conditions = new HashSet<ProcessTaskDependencyCondition>(1)
            {
              new ProcessTaskDependencyCondition
              {
                // previousTask.Id is read at build time, so the dependency refers to whatever id
                // the task had when this method was called.
                DependentTaskId = previousTask.Id,
                DependentTaskStatus = ProcessTaskStatus.Completed,
                DependentPropertyValues = new Dictionary<string, string>
                {
                  { propName, "YES" }
                }
              }
            }
          },
          new ProcessTaskDependency
          {
            TaskStatus = ProcessTaskStatus.Skipped,
            Conditions = new HashSet<ProcessTaskDependencyCondition>(1)
            {
              new ProcessTaskDependencyCondition
              {
                // Second dependency: under the same completion condition but with the property set
                // to NO, the task is marked Skipped instead of running.
                DependentTaskId = previousTask.Id,
                DependentTaskStatus = ProcessTaskStatus.Completed,
                DependentPropertyValues = new Dictionary<string, string>
                {
                  { propName, "NO" }
                }
              }
            }
          }
        },
        RoleId = "ZENLATRO",
        DueDate = new ProcessTaskDueDate
        {
          DueDatePropertyName = "START_TIME"
        },
        Properties = new List<ProcessTaskProperty>
        {
          new ProcessTaskProperty(ResponsePropertyName, "O")
        },
        AutomatedTask = sr,
        Contents = new ProcessTaskContent
        {
          WorkingMessage = TextTranslations.BuildTranslations(@"<!-- <properties> --><label for=""RESPONSE1667596183327""><strong>Response</strong>:</label><textarea id=""RESPONSE1667596183327"" data-bind=""value:actions.propRESPONSE"" maxlength=""512"" rows=""8""></textarea><!-- </properties> -->", langIds)
        }
      };
    }

    /// <summary>
    /// Gathers every property value whose name starts with userPrefix into one UserBase. Returns
    /// null for an empty prefix, an empty list, or when no name matches.
    /// </summary>
    public static UserBase BuildUserFromUserPickerProperties(string userPrefix, List<CustomPropertyValue> propertyValues)
    {
      if (string.IsNullOrEmpty(userPrefix) || Validator.IsNullOrEmpty(propertyValues))
      {
        return null;
      }

      UserBase user = null;
      foreach (var pv in propertyValues)
      {
        // A plain prefix test, so with prefix "APPROVER" a name such as "APPROVER2" also matches
        // and is folded into the same user.
        if (pv.Name.StartsWith(userPrefix))
        {
          if (null == user)
          {
            // Created lazily on the first match; Extend is set here so the default case below can
            // add to it.
            user = new UserBase
            {
              Extend = new Dictionary<string, object>()
            };
          }

          // A name equal to the prefix carries the display name itself.
          if (userPrefix.Equals(pv.Name))
          {
            user.Name = pv.Value;
          }
          else
          {
            // Skips the prefix plus two more characters: with prefix "APPROVER" (8 characters),
            // "APPROVER__MAIL" gives Substring(10) = "MAIL". A matching name shorter than prefix
            // length + 2 makes Substring throw ArgumentOutOfRangeException.
            var profileProp = pv.Name.Substring(userPrefix.Length + 2);
            switch (profileProp)
            {
              // OBJECTID and USERID both set Id, so when both are present the later one in list
              // order wins.
              case "OBJECTID":
              case "USERID":
                user.Id = pv.Value;
                break;
              case "USERPRINCIPALNAME":
                user.UserPrincipalName = pv.Value;
                break;
              // The key must be exactly "MOBILPHONE" to reach MobilePhoneNumber; any other
              // spelling goes to Extend.
              case "MOBILPHONE":
                user.MobilePhoneNumber = pv.Value;
                break;
              case "MAIL":
                user.EmailAddress = pv.Value;
                break;
              default:
                // Unrecognized suffixes go into Extend; Dictionary.Add throws ArgumentException if
                // the same suffix appears twice.
                user.Extend.Add(profileProp, pv.Value);
                break;
            }
          }
        }
      }

      return user;
    }
  }
}
