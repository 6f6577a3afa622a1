/*
 * Defines a fixed catalog of Application Insights log sources and the Kusto (KQL) text used to
 * query each one. Every static AITable sets the source to read (Name), a projection (Project), an
 * optional default filter (DefaultWherePredicate), and the dimensions a caller may filter on, each
 * with its allowed operators. Tables with LogLocation "W" use the workspace schema (AppTraces,
 * PascalCase columns, Properties bag), while "AM" and "AF" tables use the classic schema (traces,
 * lowercase columns, customDimensions). Callers resolve a table from its Id string through
 * TableForId, then resolve a filter field through GetOtherDimension; IsLogLocationValid checks a
 * location code against the three constants. The operator lists are declared above the tables
 * because static field initializers run in textual order, so a table built earlier would capture
 * null lists.
 */
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.AppInsights
{
    /// <summary>
    /// Application Insights Table Object
    /// </summary>
    public class AITable
    {
        /// <summary>
        /// Location codes stored in LogLocation. Tables with this code read the classic schema,
        /// where custom fields sit directly under customDimensions (for example
        /// customDimensions.Customer).
        /// </summary>
        public const string LogLocationAppManager = "AM";
        /// <summary>
        /// Tables with this code also read the classic traces table, but their custom fields carry
        /// a prop__ prefix, such as customDimensions.prop__Customer. Filters written for an "AM"
        /// table therefore do not carry over unchanged.
        /// </summary>
        public const string LogLocationAzureFunction = "AF";
        /// <summary>
        /// Tables with this code read workspace tables (AppTraces, AppDependencies, AppRequests)
        /// with PascalCase columns and a Properties bag instead of customDimensions.
        /// </summary>
        public const string LogLocationWorkspace = "W";
        /// <summary>
        /// The default predicates below spell out 'sharepoint.com' as literal text rather than
        /// reading this constant. Changing the constant does not change those filters.
        /// </summary>
        public const string DependencyTargetSharepoint = "sharepoint.com";

        /// <summary>
        /// Lookup key matched by TableForId with case-sensitive ordinal equality. It does not
        /// always equal the static field name: ActivityStreamAFTrace has the Id
        /// "ActivityStreamFunctionTraces".
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Publicly settable even on the shared static instances. TableForId returns those same
        /// objects, so assigning this on a returned table changes it for every later caller in the
        /// process.
        /// </summary>
        public string LogLocation { get; set; }

        /// <summary>
        /// The Kusto source expression. For most tables it is a single table name, but the two
        /// transaction tables hold a whole "union isfuzzy=true ..." expression here.
        /// </summary>
        public string Name { get; private set; }

        public string WorkspaceName { get; private set; }

        /// <summary>
        /// Human-readable description of the table. Nothing else in this class reads it.
        /// </summary>
        public string Label { get; private set; }

        /// <summary>
        /// Comma-separated Kusto projection. Each table starts with the same five slots (time,
        /// message, severity, operation name, property bag). Some slots are derived with "Name =
        /// expr" assignments, so the output columns stay uniform across sources whose raw columns
        /// differ.
        /// </summary>
        public string Project { get; private set; }

        /// <summary>
        /// Extra projected columns beyond the five common ones. For the dependency, request and
        /// transaction tables, these are the trailing columns of Project. Trace tables mostly never
        /// assign it, so consumers see null there rather than an empty list.
        /// </summary>
        public List<string> ExtendProperties { get; private set; }

        /// <summary>
        /// The field used to scope results to one customer. It is held apart from OtherDimensions,
        /// so GetOtherDimension never returns it, even when asked for "Customer" or "Dns".
        /// </summary>
        public AIProperty CustomerDimension { get; private set; }

        /// <summary>
        /// Filterable fields other than the customer field. Within every set declared here, no Name
        /// repeats, so a lookup by name matches at most one entry.
        /// </summary>
        public ISet<AIProperty> OtherDimensions { get; private set; }

        /// <summary>
        /// A Kusto boolean expression that narrows the source to the relevant operations or APIs.
        /// It is null on tables that never set it, such as ZenlatroWTrace, ZenlatroWRequest,
        /// AppMgrTrace and AppMgrRequest. Like LogLocation, it can be reassigned on the shared
        /// instances.
        /// </summary>
        public string DefaultWherePredicate { get; set; }

        /// <summary>
        /// Caption for the projected message slot. The dependency and request tables override it to
        /// describe the strcat layout their Project builds.
        /// </summary>
        public string MessageColumnName { get; private set; } = "Message";

        /// <summary>
        /// Caption for the severity slot. Tables whose severity is derived from Success override it
        /// to "Success".
        /// </summary>
        public string SeverityColumnName { get; private set; } = "Severity";

        /// <summary>
        /// Kusto operators that compare strings with case sensitivity: "==" and "!=" as well as the
        /// _cs variants of has, hasprefix, hassuffix, contains, startswith and endswith. "matches
        /// regex", "in" and "!in" appear in both string lists.
        /// </summary>
        public static readonly List<string> CaseSensitiveStringOperators = new List<string>{ "==", "!=", "has_cs", "!has_cs", "hasprefix_cs", "!hasprefix_cs", "hassuffix_cs", "!hassuffix_cs", "contains_cs", "!contains_cs", "startswith_cs", "!startswith_cs", "endswith_cs", "!endswith_cs", "matches regex", "in", "!in" };

        /// <summary>
        /// Case-insensitive Kusto string operators, including "=~" and "!~" for equality. It has no
        /// "==", so a dimension given only this list cannot be matched with exact, case-sensitive
        /// equality.
        /// </summary>
        public static readonly List<string> CaseInsensitiveStringOperators = new List<string> { "contains", "has", "!has", "hasprefix", "!hasprefix", "hassuffix", "!hassuffix", "!contains", "startswith", "!startswith", "endswith", "!endswith", "=~", "!~", "matches regex", "in", "!in" };

        /// <summary>
        /// Numeric comparisons. There is no "==" here, so an exact numeric match must go through
        /// "in"; for example, SeverityLevel in (3) rather than SeverityLevel == 3.
        /// </summary>
        public static readonly List<string> NumberOperators = new List<string> { ">=", ">", "<=", "<", "in" };

        /// <summary>
        /// Only plain equality: "==" compares case-sensitively and "=~" case-insensitively. It is
        /// used for single-valued fields such as Success, Spill and RequestId on the workspace
        /// tables.
        /// </summary>
        public static readonly List<string> EqualOperator = new List<string> { "==", "=~" };

        /// <summary>
        /// Equality in both case modes, plus the negated forms and "in". A caller can therefore
        /// exclude values or match a set of values, for example API in ('comments','reactions').
        /// </summary>
        public static readonly List<string> EqualOperators = new List<string> { "==", "=~", "!=", "!~", "in" };

        /// <summary>
        /// A single-operator list. It is used where a dimension must be matched by term search,
        /// such as the "*" RequestId dimension and the classic Success columns.
        /// </summary>
        public static readonly List<string> HasOperator = new List<string> { "has" };

        /// <summary>
        /// The general workspace trace table, with no default predicate, so it covers every
        /// AppTraces row. Several dimensions pass a fifth argument naming the other spelling of the
        /// same field (Properties.prop__ElapsedMs alongside Properties.ElapsedMs), which matches
        /// how the AF and AM tables prefix their fields differently.
        /// </summary>
        public static readonly AITable ZenlatroWTrace = new AITable
        {
            Id = "ZenlatroWTrace",
            LogLocation = LogLocationWorkspace,
            Name = "AppTraces",
            Label = "Combined AppMgr and Azure Function Trace Logging",
            Project = "TimeGenerated,Message,SeverityLevel,OperationName,Properties",
            CustomerDimension = new AIProperty("Customer", "Properties.Dns", "DNS/RootSiteId", CaseSensitiveStringOperators, "Properties.prop__Customer"),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("SeverityLevel", "SeverityLevel", "Log Level (0=Debug - 4=Fatal)", NumberOperators),
                new AIProperty("UserId", "Properties.UserId", "AAD User ID", EqualOperators),
                new AIProperty("UserPrincipalName", "Properties.UserPrincipalName", "Logged in User's Principal Name", CaseInsensitiveStringOperators),
                new AIProperty("ElapsedMs", "toint(Properties.prop__ElapsedMs)", "Elapsed Time in Milliseconds", NumberOperators, "toint(Properties.ElapsedMs)"),
                new AIProperty("RUCost", "todouble(Properties.prop__RUCost)", "Cosmos Request Unit Charge", NumberOperators, "todouble(Properties.RUCost)"),
                new AIProperty("Message", "Message", "Message", CaseInsensitiveStringOperators),
                new AIProperty("API", "Properties.Api", "API (activitystream, broadcastcenter, comments, contentworkflow, eventsubscriptions, notifications, reactions, stepperinstances, stepperplans, userpreferences or users)", EqualOperators),
                new AIProperty("Operation", "OperationName", "Operation: for function apps use endswith_cs 'Trigger'", CaseInsensitiveStringOperators),
                new AIProperty("RequestId", "Properties.prop__RequestId", "RequestId",EqualOperator, "Properties.RequestId")
            }
        };

        /// <summary>
        /// Builds a readable message and severity from dependency columns. For example, a row with
        /// Data "GET /users", DurationMs 125 and Success false projects Message "GET /users - 125"
        /// and SeverityLevel 7. A successful row gets SeverityLevel 6. The default predicate keeps
        /// only graph.microsoft.com and sharepoint.com targets.
        /// </summary>
        public static readonly AITable ZenlatroWDependency = new AITable
        {
            Id = "ZenlatroWDependency",
            LogLocation = LogLocationWorkspace,
            Name = "AppDependencies",
            Label = "Combined AppMgr and Azure Function Dependency Logging",
            MessageColumnName = "Target Uri - Duration (ms)",
            SeverityColumnName = "Success",
            Project = "TimeGenerated,Message = strcat(Data,' - ',DurationMs),SeverityLevel=iif(Success == false,7,6),OperationName,Properties,Success,Target,DurationMs,ResultCode",
            ExtendProperties = new List<string> { "Success", "Target", "DurationMs", "ResultCode" },
            CustomerDimension = new AIProperty("Customer", "Properties.Dns", "DNS/RootSiteId", CaseSensitiveStringOperators, "Properties.prop__Customer"),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("Target", "Target", "Target; e.g. graph.microsoft.com or sharepoint.com", CaseInsensitiveStringOperators),
                new AIProperty("Duration", "DurationMs", "Duration in Millisecond", NumberOperators),
                new AIProperty("Success", "Success",  "Success (true or false)", EqualOperator),
                new AIProperty("Operation", "OperationName", "Operation: for function apps use endswith_cs 'Trigger'", CaseInsensitiveStringOperators)
            },
            DefaultWherePredicate = "Target in ('graph.microsoft.com','sharepoint.com')"
        };

        /// <summary>
        /// Message is strcat(ResultCode,' - ',Url): a 404 on "/api/items" projects "404 -
        /// /api/items". SeverityLevel is 7 when Success is false and 6 otherwise. No default
        /// predicate is set, so every request row is included.
        /// </summary>
        public static readonly AITable ZenlatroWRequest = new AITable
        {
            Id = "ZenlatroWRequest",
            LogLocation = LogLocationWorkspace,
            Name = "AppRequests",
            Label = "Combined AppMgr and Azure Function Request Logging",
            MessageColumnName = "Status Code - Url",
            SeverityColumnName = "Success",
            Project = "TimeGenerated,Message = strcat(ResultCode,' - ',Url),SeverityLevel=iif(Success == false,7,6),OperationName,Properties,Success,ResultCode,Url",
            ExtendProperties = new List<string> { "Success", "ResultCode", "Url" },
            CustomerDimension = new AIProperty("Customer", "Properties.Dns", "DNS/RootSiteId", CaseSensitiveStringOperators, "Properties.prop__Customer"),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("Url", "Url", "Url", CaseInsensitiveStringOperators),
                new AIProperty("StatusCode", "ResultCode", "StatusCode", EqualOperators),
                new AIProperty("Success", "Success","Success (true or false)", EqualOperator),
                new AIProperty("Operation", "OperationName", "Operation: for function apps use endswith_cs 'Trigger'", CaseInsensitiveStringOperators)
            }
        };

        /// <summary>
        /// Name unions seven workspace tables; isfuzzy=true lets the query run even if some of them
        /// cannot be resolved. SeverityLevel keeps a row's own value when present (a trace at 2
        /// stays 2). Otherwise it becomes 3 for Success == false and 0 for other rows. RequestId
        /// uses the expression "*" with only has, matching Kusto's "* has value" search across all
        /// columns.
        /// </summary>
        public static readonly AITable ZenlatroWTransaction = new AITable
        {
            Id = "ZenlatroWTransaction",
            LogLocation = LogLocationWorkspace,
            Name = "union isfuzzy=true AppAvailabilityResults,AppRequests,AppExceptions,AppPageViews,AppTraces,AppEvents,AppDependencies",
            Label = "Combined AppMgr and Azure Function Transaction Logging",
            Project = "TimeGenerated,Message = strcat(Type,': ',Message,': ',Details,': ',Name),SeverityLevel=coalesce(SeverityLevel,iif(Success == false,3,0)),OperationName,Properties,OperationId,Target,Type",
            ExtendProperties = new List<string> { "OperationId", "Target", "Type" },
            CustomerDimension = new AIProperty("Dns", "Properties.Dns", "DNS", CaseSensitiveStringOperators),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("Target", "Target", "Target; e.g. graph.microsoft.com or sharepoint.com", CaseInsensitiveStringOperators),
                new AIProperty("RequestId", "*", "Request Id (required)", HasOperator),
                new AIProperty("Operation", "OperationName", "Operation: for function apps use endswith_cs 'Trigger'", CaseInsensitiveStringOperators)
            },
            DefaultWherePredicate = "Target in ('graph.microsoft.com','sharepoint.com')"
        };

        /// <summary>
        /// Same AppTraces table as ZenlatroWTrace, narrowed by DefaultWherePredicate to the
        /// activity-stream trigger operations or Api values. The customer field here is
        /// Properties.Customer rather than Properties.Dns.
        /// </summary>
        public static readonly AITable ActivityStreamWTrace = new AITable
        {
            Id = "ActivityStreamWTrace",
            LogLocation = LogLocationWorkspace,
            Name = "AppTraces",
            Label = "Combined AppMgr and Azure Function Trace Logging for Activity Streams",
            Project = "TimeGenerated,Message,SeverityLevel,OperationName,Properties",
            CustomerDimension = new AIProperty("Customer", "Properties.Customer", "RootSiteId", CaseSensitiveStringOperators, "Properties.prop__Customer"),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("SeverityLevel", "SeverityLevel", "Log Level (0=Debug - 4=Fatal)", NumberOperators),
                new AIProperty("EventSubscriptionId", "Properties.prop__EventSubscriptionId", "EventSubscriptionId",CaseSensitiveStringOperators, "Properties.EventSubscriptionId"),
                new AIProperty("ActivitySubscriptionId", "Properties.prop__ActivitySubscriptionId", "ActivitySubscriptionId",CaseSensitiveStringOperators, "Properties.ActivitySubscriptionId"),
                new AIProperty("StreamActivityId", "Properties.prop__StreamActivityId", "StreamActivityId",CaseSensitiveStringOperators, "Properties.StreamActivityId"),
                new AIProperty("UserStreamActivityId", "Properties.prop__UserStreamActivityId", "UserStreamActivityId",CaseSensitiveStringOperators, "Properties.UserStreamActivityId"),
                new AIProperty("UserId", "Properties.UserId", "AAD User ID", EqualOperators),
                new AIProperty("UserPrincipalName", "Properties.UserPrincipalName", "Logged in User's Principal Name", CaseInsensitiveStringOperators),
                new AIProperty("QueueName", "Properties.prop__Queue", "Function App QueueName: activity-stream, calendar-events, sharepoint-events", EqualOperators),
                new AIProperty("ElapsedMs", "toint(Properties.prop__ElapsedMs)", "Elapsed Time in Milliseconds", NumberOperators, "toint(Properties.ElapsedMs)"),
                new AIProperty("RUCost", "todouble(Properties.prop__RUCost)", "Cosmos Request Unit Charge", NumberOperators, "todouble(Properties.RUCost)"),
                new AIProperty("RequestId", "Properties.prop__RequestId", "RequestId", EqualOperator, "Properties.RequestId"),
                new AIProperty("API", "Properties.Api", "API (activitystream, eventsubscriptions)", EqualOperators),
                new AIProperty("Message", "Message", "Message", CaseInsensitiveStringOperators),
                new AIProperty("URL", "Properties.Url", "URL", CaseInsensitiveStringOperators),
                new AIProperty("Spill", "Properties.prop__Spill", "Spill (use value of True)", EqualOperator)
            },
            DefaultWherePredicate = "OperationName in ('ActivityStreamQueueTrigger','ActivitySubscriptionsCosmosTrigger','EventSubscriptionsCosmosTrigger','CalendarEventsQueueTrigger','SharePointEventsQueueTrigger') or Properties.Api in ('activitystream','eventsubscriptions')"
        };

        /// <summary>
        /// Social-feature traces: rows from the notification digest trigger, or rows whose
        /// Properties.Api is comments, notifications or reactions. The customer field here is
        /// Properties.Customer, not the Properties.Dns used by ZenlatroWTrace.
        /// </summary>
        public static readonly AITable SocialWTrace = new AITable
        {
            Id = "SocialWTrace",
            LogLocation = LogLocationWorkspace,
            Name = "AppTraces",
            Label = "Combined AppMgr and Azure Function Trace Logging for Social Features",
            Project = "TimeGenerated,Message,SeverityLevel,OperationName,Properties",
            CustomerDimension = new AIProperty("Customer", "Properties.Customer", "RootSiteId", CaseSensitiveStringOperators, "Properties.prop__Customer"),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("SeverityLevel", "SeverityLevel", "Log Level (0=Debug - 4=Fatal)", NumberOperators),
                new AIProperty("UserId", "Properties.UserId", "AAD User ID", EqualOperators),
                new AIProperty("UserPrincipalName", "Properties.UserPrincipalName", "Logged in User's Principal Name", CaseInsensitiveStringOperators),
                new AIProperty("QueueName", "Properties.prop__Queue", "Function App QueueName: notification-digest", EqualOperator),
                new AIProperty("CommentId", "Properties.CommentId", "CommentId", CaseSensitiveStringOperators),
                new AIProperty("ItemId", "Properties.ItemId", "ItemId", CaseSensitiveStringOperators),
                new AIProperty("NotificationId", "Properties.NotificationId", "NotificationId", CaseSensitiveStringOperators),
                new AIProperty("ReactionId", "Properties.ReactionId", "ReactionId", CaseSensitiveStringOperators),
                new AIProperty("ElapsedMs", "toint(Properties.prop__ElapsedMs)", "Elapsed Time in Milliseconds", NumberOperators, "toint(Properties.ElapsedMs)"),
                new AIProperty("RUCost", "todouble(Properties.prop__RUCost)", "Cosmos Request Unit Charge", NumberOperators, "todouble(Properties.RUCost)"),
                new AIProperty("RequestId", "Properties.prop__RequestId", "RequestId", EqualOperator, "Properties.RequestId"),
                new AIProperty("Message", "Message", "Message", CaseInsensitiveStringOperators),
                new AIProperty("API", "Properties.Api", "API (comments, notifications, reactions)", EqualOperators),
                new AIProperty("URL", "Properties.Url", "URL", CaseInsensitiveStringOperators),
                new AIProperty("Spill", "Properties.prop__Spill", "Spill (use value of True)", EqualOperator)
            },
            DefaultWherePredicate = "OperationName == 'NotificationDigestQueueTrigger' or Properties.Api in ('comments','notifications','reactions')"
        };

        /// <summary>
        /// Form-processing traces: the FormEventsQueueTrigger operation, or Properties.Api equal to
        /// 'background'. The dimension set is smaller than the other workspace trace tables, with
        /// no user or queue fields.
        /// </summary>
        public static readonly AITable FormsWTrace = new AITable
        {
            Id = "FormsWTrace",
            LogLocation = LogLocationWorkspace,
            Name = "AppTraces",
            Label = "Combined AppMgr and Azure Function Trace Logging for Form Processing",
            Project = "TimeGenerated,Message,SeverityLevel,OperationName,Properties",
            CustomerDimension = new AIProperty("Customer", "Properties.Customer", "RootSiteId", CaseSensitiveStringOperators, "Properties.prop__Customer"),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("SeverityLevel", "SeverityLevel", "Log Level (0=Debug - 4=Fatal)", NumberOperators),
                new AIProperty("ElapsedMs", "toint(Properties.prop__ElapsedMs)", "Elapsed Time in Milliseconds", NumberOperators, "toint(Properties.ElapsedMs)"),
                new AIProperty("RUCost", "todouble(Properties.prop__RUCost)", "Cosmos Request Unit Charge", NumberOperators, "todouble(Properties.RUCost)"),
                new AIProperty("RequestId", "Properties.prop__RequestId", "RequestId", EqualOperator, "Properties.RequestId"),
                new AIProperty("Message", "Message", "Message", CaseInsensitiveStringOperators),
                new AIProperty("API", "Properties.Api", "API (background)", EqualOperators),
                new AIProperty("URL", "Properties.Url", "URL", CaseInsensitiveStringOperators)
            },
            DefaultWherePredicate = "OperationName == 'FormEventsQueueTrigger' or Properties.Api == 'background'"
        };

        /// <summary>
        /// Flow traces, selected by the SchedulerQueueTrigger operation or by the
        /// teamprocess/teamprocessinstance APIs. For the Process* dimensions, the primary path is
        /// the unprefixed Properties.ProcessId and the prop__ form is the fifth argument. That is
        /// the reverse of the RequestId, ElapsedMs and RUCost dimensions.
        /// </summary>
        public static readonly AITable ZenlatroFlowWTrace = new AITable
        {
            Id = "ZenlatroFlowWTrace",
            LogLocation = LogLocationWorkspace,
            Name = "AppTraces",
            Label = "Combined AppMgr and Azure Function Trace Logging for Zenlatro Flow",
            Project = "TimeGenerated,Message,SeverityLevel,OperationName,Properties",
            CustomerDimension = new AIProperty("Customer", "Properties.Customer", "RootSiteId", CaseSensitiveStringOperators, "Properties.prop__Customer"),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("SeverityLevel", "SeverityLevel", "Log Level (0=Debug - 4=Fatal)", NumberOperators),
                new AIProperty("UserId", "Properties.UserId", "AAD User ID", EqualOperators),
                new AIProperty("UserPrincipalName", "Properties.UserPrincipalName", "Logged in User's Principal Name", CaseInsensitiveStringOperators),
                new AIProperty("ProcessId", "Properties.ProcessId", "ProcessId", CaseSensitiveStringOperators, "Properties.prop__ProcessId"),
                new AIProperty("ProcessInstanceId", "Properties.ProcessInstanceId", "ProcessInstanceId", CaseSensitiveStringOperators, "Properties.prop__ProcessInstanceId"),
                new AIProperty("ProcessTaskId", "Properties.ProcessTaskId", "ProcessTaskId", CaseSensitiveStringOperators, "Properties.prop__ProcessTaskId"),
                new AIProperty("ElapsedMs", "toint(Properties.prop__ElapsedMs)", "Elapsed Time in Milliseconds", NumberOperators, "toint(Properties.ElapsedMs)"),
                new AIProperty("RUCost", "todouble(Properties.prop__RUCost)", "Cosmos Request Unit Charge", NumberOperators, "todouble(Properties.RUCost)"),
                new AIProperty("RequestId", "Properties.prop__RequestId", "RequestId", EqualOperator, "Properties.RequestId"),
                new AIProperty("Message", "Message", "Message", CaseInsensitiveStringOperators),
                new AIProperty("API", "Properties.Api", "API (teamprocess, teamprocessinstance)", EqualOperators),
                new AIProperty("URL", "Properties.Url", "URL", CaseInsensitiveStringOperators)
            },
            DefaultWherePredicate = "OperationName == 'SchedulerQueueTrigger' or Properties.Api in ('teamprocess','teamprocessinstance')"
        };

        /// <summary>
        /// The default filter includes SchedulerQueueTrigger, which ZenlatroFlowWTrace also
        /// selects. Narrow further with the other dimensions when only broadcast traffic is wanted.
        /// </summary>
        public static readonly AITable BroadcastCenterWTrace = new AITable
        {
            Id = "BroadcastCenterWTrace",
            LogLocation = LogLocationWorkspace,
            Name = "AppTraces",
            Label = "Combined AppMgr and Azure Function Trace Logging for Broadcast Center",
            Project = "TimeGenerated,Message,SeverityLevel,OperationName,Properties",
            CustomerDimension = new AIProperty("Customer", "Properties.Customer", "RootSiteId", CaseSensitiveStringOperators, "Properties.prop__Customer"),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("SeverityLevel", "SeverityLevel", "Log Level (0=Debug - 4=Fatal)", NumberOperators),
                new AIProperty("UserId", "Properties.UserId", "AAD User ID", EqualOperators),
                new AIProperty("UserPrincipalName", "Properties.UserPrincipalName", "Logged in User's Principal Name", CaseInsensitiveStringOperators),
                new AIProperty("QueueName", "Properties.prop__Queue", "Function App QueueName: scheduler-trigger, notification-events, send-emails, send-push-notification, send-sms, send-teams", EqualOperator),
                new AIProperty("ProcessId", "Properties.ProcessId", "ProcessId", CaseSensitiveStringOperators, "Properties.prop__ProcessId"),
                new AIProperty("ProcessInstanceId", "Properties.ProcessInstanceId", "ProcessInstanceId", CaseSensitiveStringOperators, "Properties.prop__ProcessInstanceId"),
                new AIProperty("ProcessTaskId", "Properties.ProcessTaskId", "ProcessTaskId", CaseSensitiveStringOperators, "Properties.prop__ProcessTaskId"),
                new AIProperty("SourceId", "Properties.prop__SourceId", "In AZ Delivery Functions, the ProcessInstanceId", CaseSensitiveStringOperators),
                new AIProperty("ElapsedMs", "toint(Properties.prop__ElapsedMs)", "Elapsed Time in Milliseconds", NumberOperators, "toint(Properties.ElapsedMs)"),
                new AIProperty("RUCost", "todouble(Properties.prop__RUCost)", "Cosmos Request Unit Charge", NumberOperators, "todouble(Properties.RUCost)"),
                new AIProperty("RequestId", "Properties.prop__RequestId", "RequestId", EqualOperator, "Properties.RequestId"),
                new AIProperty("Message", "Message", "Message", CaseInsensitiveStringOperators),
                new AIProperty("API", "Properties.Api", "API: broadcastcenter", EqualOperator),
                new AIProperty("URL", "Properties.Url", "URL", CaseInsensitiveStringOperators)
            },
            DefaultWherePredicate = "OperationName in ('SchedulerQueueTrigger','SendEmailsQueueTrigger','SendPushNotificationQueueTrigger','SendSmsQueueTrigger','NotificationEventsQueueTrigger', 'SendTeamsQueueTrigger') or Properties.Api == 'broadcastcenter'"
        };

        /// <summary>
        /// Classic traces for the activity-stream function app. Its Id
        /// "ActivityStreamFunctionTraces" differs from the field name. Fields use the
        /// customDimensions.prop__ prefix, and the customer field accepts case-insensitive
        /// operators, unlike the App Manager tables.
        /// </summary>
        public static readonly AITable ActivityStreamAFTrace = new AITable
        {
            Id = "ActivityStreamFunctionTraces",
            LogLocation = LogLocationAzureFunction,
            Name = "traces",
            Label = "Activity Streams Azure Function Trace Logging",
            Project = "timestamp,message,severityLevel,operation_Name,customDimensions",
            CustomerDimension = new AIProperty("Customer", "customDimensions.prop__Customer", "RootSiteId", CaseInsensitiveStringOperators),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("SeverityLevel", "severityLevel", "Log Level (0=Debug - 4=Fatal)", NumberOperators),
                new AIProperty("EventSubscriptionId", "customDimensions.prop__EventSubscriptionId", "EventSubscriptionId",CaseSensitiveStringOperators),
                new AIProperty("ActivitySubscriptionId", "customDimensions.prop__ActivitySubscriptionId", "ActivitySubscriptionId",CaseSensitiveStringOperators),
                new AIProperty("StreamActivityId", "customDimensions.prop__StreamActivityId", "StreamActivityId",CaseSensitiveStringOperators),
                new AIProperty("UserStreamActivityId", "customDimensions.prop__UserStreamActivityId", "UserStreamActivityId",CaseSensitiveStringOperators),
                new AIProperty("UserId", "customDimensions.prop__UserId", "AAD User ID", CaseSensitiveStringOperators),
                new AIProperty("QueueName", "customDimensions.prop__Queue", "QueueName", CaseSensitiveStringOperators),
                new AIProperty("RUCost", "todouble(customDimensions.prop__RUCost)", "Cosmos Request Unit Charge", NumberOperators),
                new AIProperty("ElapsedMs", "toint(customDimensions.prop__ElapsedMs)", "Elapsed Time in Milliseconds", NumberOperators),
                new AIProperty("RequestId", "customDimensions.prop__RequestId", "RequestId", CaseSensitiveStringOperators),
                new AIProperty("Message", "message", "Message", CaseInsensitiveStringOperators),
                new AIProperty("Spill", "customDimensions.prop__Spill", "Spill (use value of True)", EqualOperator)
            },
            DefaultWherePredicate = "operation_Name in ('ActivityStreamQueueTrigger','CalendarEventsQueueTrigger','SharePointEventsQueueTrigger')"
        };

        /// <summary>
        /// Classic App Manager traces for activity streams, keyed by Id
        /// "ActivityStreamAppMgrTraces". Fields sit directly under customDimensions without the
        /// prop__ prefix. The default predicate selects rows by their Api value, not by operation
        /// name.
        /// </summary>
        public static readonly AITable ActivityStreamAMTrace = new AITable
        {
            Id = "ActivityStreamAppMgrTraces",
            LogLocation = LogLocationAppManager,
            Name = "traces",
            Label = "Activity Streams App Manager Trace Logging",
            Project = "timestamp,message,severityLevel,operation_Name,customDimensions",
            CustomerDimension = new AIProperty("Customer", "customDimensions.Customer", "RootSiteId", CaseSensitiveStringOperators),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("SeverityLevel", "severityLevel", "Log Level (0=Debug - 4=Fatal)", NumberOperators),
                new AIProperty("ActivitySubscriptionId", "customDimensions.ActivitySubscriptionId", "ActivitySubscriptionId",CaseSensitiveStringOperators),
                new AIProperty("EventSubscriptionId", "customDimensions.EventSubscriptionId", "EventSubscriptionId",CaseSensitiveStringOperators),
                new AIProperty("StreamActivityId", "customDimensions.StreamActivityId", "StreamActivityId",CaseSensitiveStringOperators),
                new AIProperty("UserStreamActivityId", "customDimensions.UserStreamActivityId", "UserStreamActivityId",CaseSensitiveStringOperators),
                new AIProperty("UserId", "customDimensions.UserId", "Logged in User's AAD Id", CaseSensitiveStringOperators),
                new AIProperty("RUCost", "todouble(customDimensions.RUCost)", "Cosmos Request Unit Charge", NumberOperators),
                new AIProperty("ElapsedMs", "toint(customDimensions.ElapsedMs)", "Elapsed Time in Milliseconds", NumberOperators),
                new AIProperty("Message", "message", "Message", CaseInsensitiveStringOperators),
                new AIProperty("URL", "customDimensions.Url", "URL", CaseInsensitiveStringOperators),
                new AIProperty("RequestId", "customDimensions.RequestId", "RequestId", CaseSensitiveStringOperators)
            },
            DefaultWherePredicate = "customDimensions.Api == 'activitystream'"
        };

        /// <summary>
        /// The unfiltered App Manager trace table: no default predicate, and its customer field is
        /// named "Dns" and reads customDimensions.Dns. Only four other dimensions are offered,
        /// including Identity, which no other table declares.
        /// </summary>
        public static readonly AITable AppMgrTrace = new AITable
        {
            Id = "AppMgrTraces",
            LogLocation = LogLocationAppManager,
            Name = "traces",
            Label = "App Manager Trace Logging",
            Project = "timestamp,message,severityLevel,operation_Name,customDimensions",
            CustomerDimension = new AIProperty("Dns", "customDimensions.Dns", "DNS", CaseSensitiveStringOperators),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("SeverityLevel", "severityLevel", "Log Level (0=Debug - 4=Fatal)", NumberOperators),
                new AIProperty("Identity", "customDimensions.Identity", "Logged in User's Identity", CaseInsensitiveStringOperators),
                new AIProperty("ElapsedMs", "toint(customDimensions.ElapsedMs)", "Request Elapsed Time in Milliseconds", NumberOperators),
                new AIProperty("Message", "message", "Message", CaseInsensitiveStringOperators)
            }
        };

        /// <summary>
        /// Same message and severity derivation as ZenlatroWDependency, using lowercase classic
        /// column names (data, duration, success).
        /// </summary>
        public static readonly AITable AppMgrDependency = new AITable
        {
            Id = "AppMgrDependency",
            LogLocation = LogLocationAppManager,
            Name = "dependencies",
            Label = "App Manager Dependency Logging",
            MessageColumnName = "Target Uri - Duration (ms)",
            SeverityColumnName = "Success",
            Project = "timestamp,message = strcat(data,' - ',duration),severityLevel=iif(success == false,7,6),operation_Name,customDimensions,success,target,duration,resultCode",
            ExtendProperties = new List<string> { "success", "target", "duration", "resultCode" },
            CustomerDimension = new AIProperty("Dns", "customDimensions.Dns", "DNS", CaseSensitiveStringOperators),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("Target", "target", "Target; e.g. graph.microsoft.com, sharepoint.com", CaseInsensitiveStringOperators),
                new AIProperty("Duration", "duration", "Duration in Millisecond", NumberOperators),
                new AIProperty("Success", "success", "Success (true or false)", HasOperator)
            },
            DefaultWherePredicate = "target in ('graph.microsoft.com','sharepoint.com')"
        };

        /// <summary>
        /// Same derivation as ZenlatroWRequest, with lowercase classic columns. Message is
        /// "resultCode - url".
        /// </summary>
        public static readonly AITable AppMgrRequest = new AITable
        {
            Id = "AppMgrRequest",
            LogLocation = LogLocationAppManager,
            Name = "requests",
            Label = "App Manager Request Logging",
            MessageColumnName = "Status Code - Url",
            SeverityColumnName = "Success",
            Project = "timestamp,message = strcat(resultCode,' - ',url),severityLevel=iif(success == false,7,6),operation_Name,customDimensions,success,resultCode,url",
            ExtendProperties = new List<string> { "success", "resultCode", "url" },
            CustomerDimension = new AIProperty("Dns", "customDimensions.Dns", "DNS", CaseSensitiveStringOperators),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("Url", "url", "Url", CaseInsensitiveStringOperators),
                new AIProperty("StatusCode", "resultCode", "StatusCode", EqualOperators),
                new AIProperty("Success", "success", "Success (true or false)", HasOperator)
            }
        };

        /// <summary>
        /// Classic-schema counterpart of ZenlatroWTransaction. Here the type column is itemType,
        /// and severity falls back to 3 for failures or 0 otherwise when severityLevel is empty.
        /// </summary>
        public static readonly AITable AppMgrTransaction = new AITable
        {
            Id = "AppMgrTransaction",
            LogLocation = LogLocationAppManager,
            Name = "union isfuzzy=true availabilityResults,requests,exceptions,pageViews,traces,customEvents,dependencies",
            Label = "App Manager Transaction Logging",
            Project = "timestamp,message = strcat(itemType,': ',message,': ',details,': ',name),severityLevel=coalesce(severityLevel,iif(success == false,3,0)),operation_Name,customDimensions,operation_Id,target,itemType",
            ExtendProperties = new List<string> { "operation_Id", "target", "itemType" },
            CustomerDimension = new AIProperty("Dns", "customDimensions.Dns", "DNS", CaseSensitiveStringOperators),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("Target", "target", "Target; e.g. graph.microsoft.com, sharepoint.com", CaseInsensitiveStringOperators),
                new AIProperty("RequestId", "*", "Request Id (required)", HasOperator)
            },
            DefaultWherePredicate = "target in ('graph.microsoft.com','sharepoint.com')"
        };

        /// <summary>
        /// Delivery-function traces. The operation list matches the BroadcastCenterWTrace list plus
        /// NotificationDigestQueueTrigger. Values compared through the prop__ fields must match the
        /// function app's own property names.
        /// </summary>
        public static readonly AITable SocialAFTrace = new AITable
        {
            Id = "SocialFunctionTraces",
            LogLocation = LogLocationAzureFunction,
            Name = "traces",
            Label = "Notifications, Emails, Broadcast Center Delivery Azure Function Trace Logging",
            Project = "timestamp,message,severityLevel,operation_Name,customDimensions",
            CustomerDimension = new AIProperty("Customer", "customDimensions.prop__Customer", "RootSiteId", CaseInsensitiveStringOperators),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("SeverityLevel", "severityLevel", "Log Level (0=Debug - 4=Fatal)", NumberOperators),
                new AIProperty("UserId", "customDimensions.prop__UserId", "AAD User ID", CaseSensitiveStringOperators),
                new AIProperty("QueueName", "customDimensions.prop__Queue", "QueueName", CaseSensitiveStringOperators),
                new AIProperty("RUCost", "todouble(customDimensions.prop__RUCost)", "Cosmos Request Unit Charge", NumberOperators),
                new AIProperty("ElapsedMs", "toint(customDimensions.prop__ElapsedMs)", "Elapsed Time in Milliseconds", NumberOperators),
                new AIProperty("RequestId", "customDimensions.prop__RequestId", "RequestId", CaseSensitiveStringOperators),
                new AIProperty("Message", "message", "Message", CaseInsensitiveStringOperators),
                new AIProperty("SourceId", "customDimensions.prop__SourceId", "In AZ Delivery Functions, the originating ProcessInstanceId", CaseSensitiveStringOperators),
                new AIProperty("Spill", "customDimensions.prop__Spill", "Spill (use value of True)", EqualOperator)
            },
            DefaultWherePredicate = "operation_Name in ('SchedulerQueueTrigger','SendEmailsQueueTrigger','SendPushNotificationQueueTrigger','SendSmsQueueTrigger','NotificationEventsQueueTrigger', 'SendTeamsQueueTrigger', 'NotificationDigestQueueTrigger')"
        };

        /// <summary>
        /// Classic App Manager traces for comments, notifications and reactions. Project repeats
        /// customDimensions.Api as its own column after the full customDimensions bag, and the
        /// default predicate uses that same path to filter by API.
        /// </summary>
        public static readonly AITable SocialAMTrace = new AITable
        {
            Id = "SocialAppMgrTraces",
            LogLocation = LogLocationAppManager,
            Name = "traces",
            Label = "Comments, Notifications and Reactions App Manager Trace Logging",
            Project = "timestamp,message,severityLevel,operation_Name,customDimensions,customDimensions.Api",
            ExtendProperties = new List<string> { "Area" },
            CustomerDimension = new AIProperty("Customer", "customDimensions.Customer", "RootSiteId", CaseSensitiveStringOperators),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("SeverityLevel", "severityLevel", "Log Level (0=Debug - 4=Fatal)", NumberOperators),
                new AIProperty("CommentId", "customDimensions.CommentId", "CommentId", CaseSensitiveStringOperators),
                new AIProperty("ItemId", "customDimensions.ItemId", "ItemId", CaseSensitiveStringOperators),
                new AIProperty("NotificationId", "customDimensions.NotificationId", "NotificationId", CaseSensitiveStringOperators),
                new AIProperty("ReactionId", "customDimensions.ReactionId", "ReactionId", CaseSensitiveStringOperators),
                new AIProperty("UserId", "customDimensions.UserId", "Logged in User's AAD ID", CaseSensitiveStringOperators),
                new AIProperty("RUCost", "todouble(customDimensions.RUCost)", "Cosmos Request Unit Charge", NumberOperators),
                new AIProperty("ElapsedMs", "toint(customDimensions.ElapsedMs)", "Elapsed Time in Milliseconds", NumberOperators),
                new AIProperty("Spill", "customDimensions.Spill", "Spill (use value of True)", EqualOperator),
                new AIProperty("Message", "message", "Message", CaseInsensitiveStringOperators),
                new AIProperty("URL", "customDimensions.Url", "URL", CaseInsensitiveStringOperators),
                new AIProperty("TenantId", "customDimensions.TenantId", "Customer's TenantId", CaseSensitiveStringOperators),
                new AIProperty("RequestId", "customDimensions.RequestId", "RequestId", CaseSensitiveStringOperators),
                new AIProperty("API", "customDimensions.Api", "API (comments, notifications or reactions)", EqualOperators)
            },
            DefaultWherePredicate = "customDimensions.Api in ('comments','notifications','reactions')"
        };

        /// <summary>
        /// Form-processing function traces, selected by the FormEventsQueueTrigger operation.
        /// SharePointUrl is matched with case-sensitive operators only.
        /// </summary>
        public static readonly AITable FormsAFTrace = new AITable
        {
            Id = "FormsFunctionTraces",
            LogLocation = LogLocationAzureFunction,
            Name = "traces",
            Label = "Forms Processing Azure Function Trace Logging",
            Project = "timestamp,message,severityLevel,operation_Name,customDimensions",
            CustomerDimension = new AIProperty("Customer", "customDimensions.prop__Customer", "RootSiteId", CaseInsensitiveStringOperators),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("SeverityLevel", "severityLevel", "Log Level (0=Debug - 4=Fatal)", NumberOperators),
                new AIProperty("QueueName", "customDimensions.prop__Queue", "QueueName", CaseSensitiveStringOperators),
                new AIProperty("RequestId", "customDimensions.prop__RequestId", "RequestId", CaseSensitiveStringOperators),
                new AIProperty("SharePointUrl", "customDimensions.prop__SharePointUrl", "SharePoint Site URL", CaseSensitiveStringOperators),
                new AIProperty("Message", "message", "Message", CaseInsensitiveStringOperators)
            },
            DefaultWherePredicate = "operation_Name == 'FormEventsQueueTrigger'"
        };

        /// <summary>
        /// Classic App Manager traces for the teamprocess and teamprocessinstance APIs. Its API
        /// dimension allows only "==" or "=~", so a single API value is matched per filter, even
        /// though the default predicate covers both.
        /// </summary>
        public static readonly AITable TeamProcessAMTrace = new AITable
        {
            Id = "TeamProcessAppMgrTraces",
            LogLocation = LogLocationAppManager,
            Name = "traces",
            Label = "Zenlatro Flow App Manager API Trace Logging",
            Project = "timestamp,message,severityLevel,operation_Name,customDimensions,customDimensions.Api",
            ExtendProperties = new List<string> { "Area" },
            CustomerDimension = new AIProperty("Customer", "customDimensions.Customer", "RootSiteId", CaseSensitiveStringOperators),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("SeverityLevel", "severityLevel", "Log Level (0=Debug - 4=Fatal)", NumberOperators),
                new AIProperty("ProcessId", "customDimensions.ProcessId", "ProcessId", CaseSensitiveStringOperators),
                new AIProperty("UserId", "customDimensions.UserId", "Logged in User's AAD ID", CaseSensitiveStringOperators),
                new AIProperty("RoleId", "customDimensions.RoleId", "RoleId", CaseSensitiveStringOperators),
                new AIProperty("RUCost", "todouble(customDimensions.RUCost)", "Cosmos Request Unit Charge", NumberOperators),
                new AIProperty("ElapsedMs", "toint(customDimensions.ElapsedMs)", "Elapsed Time in Milliseconds", NumberOperators),
                new AIProperty("Message", "message", "Message", CaseInsensitiveStringOperators),
                new AIProperty("TenantId", "customDimensions.TenantId", "Customer's TenantId", CaseSensitiveStringOperators),
                new AIProperty("RequestId", "customDimensions.RequestId", "RequestId", CaseSensitiveStringOperators),
                new AIProperty("API", "customDimensions.Api", "API (teamprocess, teamprocessinstance)", EqualOperator)
            },
            DefaultWherePredicate = "customDimensions.Api in ('teamprocess','teamprocessinstance')"
        };

        /// <summary>
        /// Flow function traces for the SchedulerQueueTrigger operation. The customer dimension's
        /// fifth argument is customDimensions.prop__SiteId. ProcessInstanceId and ProcessTaskId
        /// accept only plain equality here, while the workspace flow table allows the full
        /// case-sensitive set.
        /// </summary>
        public static readonly AITable TeamProcessAFTrace = new AITable
        {
            Id = "TeamProcessFunctionTraces",
            LogLocation = LogLocationAzureFunction,
            Name = "traces",
            Label = "Zenlatro Flow Azure Function Trace Logging",
            Project = "timestamp,message,severityLevel,operation_Name,customDimensions",
            CustomerDimension = new AIProperty("Customer", "customDimensions.prop__Customer", "RootSiteId", CaseInsensitiveStringOperators, "customDimensions.prop__SiteId"),
            OtherDimensions = new HashSet<AIProperty>
            {
                new AIProperty("SeverityLevel", "severityLevel", "Log Level (0=Debug - 4=Fatal)", NumberOperators),
                new AIProperty("QueueName", "customDimensions.prop__Queue", "QueueName", CaseSensitiveStringOperators),
                new AIProperty("RUCost", "todouble(customDimensions.prop__RUCost)", "Cosmos Request Unit Charge", NumberOperators),
                new AIProperty("ElapsedMs", "toint(customDimensions.prop__ElapsedMs)", "Elapsed Time in Milliseconds", NumberOperators),
                new AIProperty("RequestId", "customDimensions.prop__RequestId", "RequestId", CaseSensitiveStringOperators),
                new AIProperty("AppMgrUrl", "customDimensions.prop__ZenlatroApiBaseUrl", "AppMgr Url", CaseSensitiveStringOperators),
                new AIProperty("ProcessInstanceId", "customDimensions.prop__ProcessInstanceId", "Process Instance ID", EqualOperator),
                new AIProperty("ProcessTaskId", "customDimensions.prop__ProcessTaskId", "Process Task ID", EqualOperator),
                new AIProperty("Message","message", "Message", CaseInsensitiveStringOperators)
            },
            DefaultWherePredicate = "operation_Name == 'SchedulerQueueTrigger'"
        };

        /// <summary>
        /// Public parameterless constructor. Because Id, Name, Project and the dimension properties
        /// have private setters, code outside this class can only set LogLocation and
        /// DefaultWherePredicate on an instance built this way. Only the catalog above has fully
        /// populated tables.
        /// </summary>
        public AITable()
        {
        }

        /// <summary>
        /// Maps an Id string to one of the twenty shared static tables by a chain of ordinal,
        /// case-sensitive comparisons. "AppMgrTraces" returns AppMgrTrace, while "appmgrtraces" or
        /// the field name "AppMgrTrace" return null. The result is the shared instance itself, not
        /// a copy.
        /// </summary>
        public static AITable TableForId(string tableId)
        {
            // Null or empty input returns null before any comparison, the same result as an
            // unknown Id.
            if (string.IsNullOrEmpty(tableId)) return null;

            // Order of the checks does not affect the result, because all twenty Ids are distinct.
            // A new table needs its own check added here, or TableForId will never return it.
            if (tableId == ZenlatroFlowWTrace.Id)
            {
                return ZenlatroFlowWTrace;
            }

            if (tableId == ZenlatroWDependency.Id)
            {
                return ZenlatroWDependency;
            }

            if (tableId == ZenlatroWRequest.Id)
            {
                return ZenlatroWRequest;
            }

            if (tableId == ZenlatroWTrace.Id)
            {
                return ZenlatroWTrace;
            }

            if (tableId == ZenlatroWTransaction.Id)
            {
                return ZenlatroWTransaction;
            }

            if (tableId == BroadcastCenterWTrace.Id)
            {
                return BroadcastCenterWTrace;
            }

            if (tableId == SocialWTrace.Id)
            {
                return SocialWTrace;
            }

            if (tableId == ActivityStreamWTrace.Id)
            {
                return ActivityStreamWTrace;
            }

            if (tableId == FormsWTrace.Id)
            {
                return FormsWTrace;
            }

            // The Id tested here is "ActivityStreamAppMgrTraces", not the field name
            // ActivityStreamAMTrace.
            if (tableId == ActivityStreamAMTrace.Id)
            {
                return ActivityStreamAMTrace;
            }

            // "ActivityStreamFunctionTraces" resolves here. The AF tables' Ids all end in
            // "FunctionTraces" rather than "AFTrace".
            if (tableId == ActivityStreamAFTrace.Id)
            {
                return ActivityStreamAFTrace;
            }

            // AppMgrTrace's Id is the plural "AppMgrTraces". Passing the singular field name falls
            // through to null.
            if (tableId == AppMgrTrace.Id)
            {
                return AppMgrTrace;
            }

            if (tableId == SocialAMTrace.Id)
            {
                return SocialAMTrace;
            }

            if (tableId == SocialAFTrace.Id)
            {
                return SocialAFTrace;
            }

            if (tableId == FormsAFTrace.Id)
            {
                return FormsAFTrace;
            }

            if (tableId == TeamProcessAMTrace.Id)
            {
                return TeamProcessAMTrace;
            }

            if (tableId == TeamProcessAFTrace.Id)
            {
                return TeamProcessAFTrace;
            }

            // The last three checks cover the classic dependency, request and transaction tables,
            // whose Ids do equal their field names.
            if (tableId == AppMgrDependency.Id)
            {
                return AppMgrDependency;
            }

            if (tableId == AppMgrRequest.Id)
            {
                return AppMgrRequest;
            }

            if (tableId == AppMgrTransaction.Id)
            {
                return AppMgrTransaction;
            }

            // Any non-empty string that matches no Id ends here with null, so callers must handle
            // null for both empty and unknown input.
            return null;
        }

        /// <summary>
        /// Finds a filterable dimension by its Name using case-sensitive equality. On
        /// ZenlatroWRequest, "Url" returns the Url dimension but "URL" returns null, while the
        /// workspace trace tables spell it "URL". Asking for the customer field also returns null,
        /// since it lives in CustomerDimension.
        /// </summary>
        public AIProperty GetOtherDimension(string name)
        {
            // The scan only runs when both Validator checks pass for the dimension set and the
            // name. If either fails, the method skips straight to returning null instead of
            // iterating.
            if (!Validator.IsNullOrEmpty<AIProperty>(OtherDimensions) && !Validator.IsNullOrEmpty(name, false))
            {
                // A linear scan over the set. Since no Name repeats within any declared set, the
                // result does not depend on the HashSet's enumeration order.
                foreach (AIProperty otherDimension in OtherDimensions)
                {
                    // Compares by the dimension's Name, not its query expression. "RequestId"
                    // finds the dimension whose expression is "*" on the transaction tables.
                    if (otherDimension.Name == name)
                    {
                        return otherDimension;
                    }
                }
            }

            // Null covers three cases: the guard failed, no dimension had the name, or the set was
            // empty.
            return null;
        }

        /// <summary>
        /// Accepts exactly "W", "AM" or "AF" with ordinal, case-sensitive comparison. "w" or null
        /// returns false, and adding a new location code also requires extending this check.
        /// </summary>
        public static bool IsLogLocationValid(string logLocation) => logLocation == LogLocationWorkspace || logLocation == LogLocationAppManager ||
            logLocation == LogLocationAzureFunction;
    }
}
