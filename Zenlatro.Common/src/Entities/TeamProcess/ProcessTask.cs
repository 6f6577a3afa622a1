/*
 * Defines one task of a team process: its type, role, properties, dependencies (links), optional
 * contents and optional automated request. Validate both checks and normalizes the task. It
 * upper-cases Id, clears RoleId on End tasks, forces or clamps ApprovalThreshold, replaces or
 * drops AutomatedTask by type, and drops empty Contents, so calling it changes the object.
 * AutomatedTaskCustomPropertyNames collects the {{Property.X}} placeholders used by the automated
 * request, and Validate uses them to demand matching task properties. Two tasks are equal when
 * their non-null Ids match.
 */
using Zenlatro.Common.Entities.Scheduler;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static Zenlatro.Common.Entities.Rest.Validator;

namespace Zenlatro.Common.Entities.TeamProcess
{
    /// <summary>Represents a single thing get accomplished in the team process.</summary>
    public class ProcessTask: IValidatable
    {
        /// <summary>
        /// Placeholder strings in double-brace form that automated task requests may contain,
        /// naming instance, task and current-user values.
        /// </summary>
        public const string AutomatedTaskAppMgrUrlToken = "{{AppMgr.Url}}";
        public const string AutomatedTaskInstanceCreatedByIdToken = "{{Instance.CreatedBy.Id}}";
        public const string AutomatedTaskInstanceCreatedByNameToken = "{{Instance.CreatedBy.Name}}";
        public const string AutomatedTaskInstanceCreatedByUserPrincipalNameToken = "{{Instance.CreatedBy.UserPrincipalName}}";
        public const string AutomatedTaskInstanceCurrentSiteIdWebIdToken = "{{Instance.CurrentSiteIdWebId}}";
        public const string AutomatedTaskInstanceCustomerSiteIdToken = "{{Instance.CustomerSiteId}}";
        public const string AutomatedTaskInstanceFollowersIdsToken = "{{Instance.Followers.Ids}}";
        public const string AutomatedTaskInstanceFollowersNamesToken = "{{Instance.Followers.Names}}";
        public const string AutomatedTaskInstanceFollowersUserPrincipalNamesToken = "{{Instance.Followers.UserPrincipalNames}}";
        public const string AutomatedTaskInstanceIdToken = "{{Instance.Id}}";
        public const string AutomatedTaskInstanceProcessIdToken = "{{Instance.ProcessId}}";
        public const string AutomatedTaskInstanceTenantIdToken = "{{Instance.TenantId}}";
        public const string AutomatedTaskTaskIdToken = "{{Task.Id}}";
        public const string AutomatedTaskAuthorizationToken = "{{Task.Authorization}}";
        public const string AutomatedTaskCurrentUserIdToken = "{{CurrentUser.Id}}";
        public const string AutomatedTaskCurrentUserNameToken = "{{CurrentUser.Name}}";
        public const string AutomatedTaskCurrentUserUserPrincipalNameToken = "{{CurrentUser.UserPrincipalName}}";
        public string Id { get; set; }
        public ProcessTaskType TaskType { get; set; } = ProcessTaskType.Task;
        public TextTranslations MultilingualName { get; set; }
        public string RoleId { get; set; }
        /// <summary>
        /// Validate resets this to 1 for every type except ReviewTask and caps review tasks at
        /// ApprovalThresholdMax.
        /// </summary>
        public uint ApprovalThreshold { get; set; } = 1;
        public List<ProcessTaskDependency> Dependencies { get; set; }
        public ProcessTaskContent Contents { get; set; }
        public ProcessTaskDueDate DueDate { get; set; }
        public List<ProcessTaskProperty> Properties { get; set; }

        /// <summary>
        /// Roles that can be assigned to a task mainly for looping and assignment.
        /// If this is populated the generic assignment UI and role assignment UI will not be used.
        /// This allows process admins to define roles dynamically for a reviewtask.
        /// </summary>
        public ISet<string> AssignRoleIds { get; set; }

        /// <summary>
        /// Request to call an api or class to auto-fill properties.  Used by the Flow Diagram.
        /// </summary>
        public ScheduledRequest AutomatedTask { get; set; }
        public const uint ApprovalThresholdMax = 8;
        /// <summary>
        /// Zero passes the cap unchanged because Math.Min(0, 8) is 0, while a review threshold of
        /// 12 becomes 8.
        /// </summary>
        public const uint ApprovalThresholdAll = 0;

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            // If the id is not a word, validation stops at once and no later check runs. The id is
            // upper-cased so that "start" becomes "START", as BuildStartTask uses, because Equals
            // compares ids by case.
            if (vr.CheckIsWord($"Task.Id", Id, 0))
            {
                Id = Id.ToUpper();
            }
            else
            {
                return vr;
            }
            // Gives field paths such as "Task START.MultilingualName" in validation messages.
            var myPrefix = $"Task {Id}.";

            vr.CheckValid($"{myPrefix}MultilingualName", MultilingualName);

            if (TaskType == ProcessTaskType.End)
            {
                // end task does not need a role
                RoleId = null;
            }
            else
            {
                vr.CheckRequired($"{myPrefix}RoleId", RoleId);
            }

            // propNames collects the task's distinct property names, and HashSet.Add returns false
            // on a repeat, which reports the duplicate. dependentProperties gathers the names that
            // properties refer to through DependentPropertyValues.
            var dependentProperties = new HashSet<string>();
            var propNames = new HashSet<string>();
            if (ProcessTaskType.ReviewTask != TaskType)
            {
                ApprovalThreshold = 1;
            }
            else
            {
                ApprovalThreshold = Math.Min(ApprovalThreshold, ApprovalThresholdMax);
            }
            if (ProcessTaskType.Start == TaskType)
            {
                // A start task must have no incoming links. Its properties are checked for
                // duplicates and validity only.
                vr.CheckIsTrue(IsNullOrEmpty(Dependencies), $"{myPrefix}Dependencies", "Start task can not have task dependencies (links)");
                if (!IsNullOrEmpty(Properties))
                {
                    Properties.ForEach(prop =>
                    {
                        vr.CheckIsTrue(propNames.Add(prop.PropertyName), $"{myPrefix}{prop.PropertyName}", "duplicate property");
                        if (vr.CheckValid($"{myPrefix}", prop))
                        {
                            if (prop.DependentPropertyValues != null)
                            {
                                dependentProperties.UnionWith(prop.DependentPropertyValues.Keys);
                            }
                        }
                    });
                }

            }
            else if (ProcessTaskType.End == TaskType)
            {
                // An end task may not have properties, and its links are validated only when
                // present.
                vr.CheckIsTrue(IsNullOrEmpty(Properties), $"{myPrefix}Properties", "End task can not have properties");
                if(!IsNullOrEmpty(Dependencies))
                {
                    Dependencies.ForEach(d => vr.CheckValid($"{myPrefix}Dependency", d));
                }
            }
            else
            {
                // For automated and timer tasks this starts as the set of placeholders the request
                // needs, and each declared property removes its own name. Names left over are
                // reported only for AutomatedTask.
                var automatedProperties = (ProcessTaskType.AutomatedTask == TaskType || ProcessTaskType.TimerTask == TaskType) ?
                    AutomatedTaskCustomPropertyNames() : null;
                var requiredPropertyCount = 0;
                if (!IsNullOrEmpty(Properties))
                {
                    Properties.ForEach(prop =>
                    {
                        vr.CheckIsTrue(propNames.Add(prop.PropertyName), $"{myPrefix}{prop.PropertyName}", "duplicate property");
                        if (vr.CheckValid($"{myPrefix}", prop))
                        {
                            if (automatedProperties != null)
                            {
                                automatedProperties.Remove(prop.PropertyName);
                            }
                            if (prop.IsRequired())
                            {
                                // The two score properties are forced to usage "O" and are left
                                // out of the required count.
                                if (prop.PropertyName.Equals("SCORE$") || prop.PropertyName.Equals("SCORE$RANGE"))
                                {
                                    prop.PropertyUsage = "O";
                                }
                                else
                                {
                                    requiredPropertyCount++;
                                }
                            }
                            if (prop.DependentPropertyValues != null)
                            {
                                dependentProperties.UnionWith(prop.DependentPropertyValues.Keys);
                            }
                        }
                    });
                }
                // Every name referenced through DependentPropertyValues must be a property of this
                // task.
                vr.CheckIsTrue(dependentProperties.Count == 0 || dependentProperties.IsSubsetOf(propNames),
                    $"{myPrefix}DependentPropertyValues", "references properties that are not in the task");
                // we expect the dependencies to be populated
                if (vr.CheckRequired($"{myPrefix}Dependencies (links)", Dependencies))
                {
                    Dependencies.ForEach(d =>
                    {
                        if (vr.CheckValid($"{myPrefix}Dependency", d))
                        {
                            // Auto-approve is kept only on review tasks. requiredPropertyCount was
                            // already final from the properties loop above, which is why that loop
                            // must run first.
                            d.AllowAutoApprove = d.AllowAutoApprove && ProcessTaskType.ReviewTask == TaskType;
                            if (d.AllowAutoApprove)
                            {
                                vr.CheckIsTrue(requiredPropertyCount <= 1, $"{myPrefix}.AllowAutoApprove", "can't be used when there are more than 1 required properties for the task");
                            }
                        }
                    });
                }
                if (ProcessTaskType.AutomatedTask == TaskType)
                {
                    vr.CheckRequiredAndValid(nameof(AutomatedTask), AutomatedTask);
                    if (!IsNullOrEmpty(automatedProperties))
                    {
                        // For example, a URL containing {{Property.CITY}} with no CITY property
                        // gives "missing CITY properties required by the automated task".
                        vr.AddValidationResult(ValidationResponse.BadRequest($"{myPrefix}Properties", $"missing {string.Join(", ", automatedProperties)} properties required by the automated task"));
                    }
                }
                else if (ProcessTaskType.TimerTask == TaskType)
                {
                    vr.CheckRequiredAndValid($"{myPrefix}DueDate", DueDate);
                    // A timer task needs a due date, and any supplied request is replaced by the
                    // shared wait request.
                    AutomatedTask = TeamProcessUtils.AutomatedTaskWait;
                }
                else
                {
                    // Plain and review tasks never keep an automated request.
                    AutomatedTask = null;
                }
            }

            if(Contents != null)
            {
                // Empty contents are dropped. Non-empty contents are validated only for types that
                // use them.
                if (Contents.IsEmpty())
                {
                    Contents = null;
                }
                else if (UsesContents())
                {
                    vr.CheckValid($"{myPrefix}Contents", Contents);
                }
            }

            return vr;
        }

        public ISet<string> AutomatedTaskCustomPropertyNames()
        {
            var returnValue = new HashSet<string>();

            if (AutomatedTask == null)
            {
                return returnValue;
            }
            // The lazy group captures the text between "{{Property." and the first "}}". For
            // example, "a/{{Property.X}}/{{Property.Y}}" yields X and Y.
            var matchString = @"\{\{Property\.(.+?)\}\}";
            // HTTP requests are scanned in the URL, every header value and the body.
            if (AutomatedTask.IsHttpRequest && AutomatedTask.HttpRequest != null)
            {
                if (!IsNullOrEmpty(AutomatedTask.HttpRequest.Url))
                {
                    var matches = Regex.Matches(AutomatedTask.HttpRequest.Url, matchString);
                    foreach (Match match in matches)
                    {
                        returnValue.Add(match.Groups[1].Value);
                    }
                }
                if (!IsNullOrEmpty(AutomatedTask.HttpRequest.Headers))
                {
                    foreach (var headerValue in AutomatedTask.HttpRequest.Headers.Values)
                    {
                        var matches = Regex.Matches(headerValue.ToString(), matchString);
                        foreach (Match match in matches)
                        {
                            returnValue.Add(match.Groups[1].Value);
                        }
                    }
                }
                if (!IsNullOrEmpty(AutomatedTask.HttpRequest.Contents))
                {
                    var matches = Regex.Matches(AutomatedTask.HttpRequest.Contents, matchString);
                    foreach (Match match in matches)
                    {
                        returnValue.Add(match.Groups[1].Value);
                    }
                }
            }
            else if (!AutomatedTask.IsHttpRequest && AutomatedTask.MethodRequest != null)
            {
                // Constructor parameters are scanned only for non-static methods, and method
                // parameters are always scanned.
                if (!AutomatedTask.MethodRequest.IsMethodStatic && !IsNullOrEmpty(AutomatedTask.MethodRequest.ConstructorParameterValues))
                {
                    foreach (var paramValue in AutomatedTask.MethodRequest.ConstructorParameterValues)
                    {
                        var matches = Regex.Matches(paramValue.ToString(), matchString);
                        foreach (Match match in matches)
                        {
                            returnValue.Add(match.Groups[1].Value);
                        }
                    }
                }
                if (!IsNullOrEmpty(AutomatedTask.MethodRequest.MethodParameterValues))
                {
                    foreach (var paramValue in AutomatedTask.MethodRequest.MethodParameterValues)
                    {
                        var matches = Regex.Matches(paramValue.ToString(), matchString);
                        foreach (Match match in matches)
                        {
                            returnValue.Add(match.Groups[1].Value);
                        }
                    }
                }
            }
            // With the wrapper, the error property and each non-empty action mapping key also
            // count as properties the task must declare.
            if (AutomatedTask.UseProcessTaskWrapper)
            {
                if (!IsNullOrEmpty(AutomatedTask.ProcessTask.ErrorProperty))
                {
                    returnValue.Add(AutomatedTask.ProcessTask.ErrorProperty);
                }
                if (AutomatedTask.ProcessTask.ActionPropertyMapping != null)
                {
                    foreach (var prop in AutomatedTask.ProcessTask.ActionPropertyMapping.Keys)
                    {
                        if (!IsNullOrEmpty(prop))
                        {
                            returnValue.Add(prop);
                        }
                    }
                }
            }
            return returnValue;
        }

        public bool AllowAutoApproval()
        {
            // True only for review tasks where at least one link allows auto-approval. Validate
            // has already cleared that flag on other task types.
            return ProcessTaskType.ReviewTask == TaskType && Dependencies.Any(d => d.AllowAutoApprove);
        }

        public bool UsesContents()
        {
            // Only these task types show contents, and Validate checks contents only for them.
            return ProcessTaskType.Start == TaskType || ProcessTaskType.Task == TaskType || ProcessTaskType.ReviewTask == TaskType;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ProcessTask))
            {
                return false;
            }
            return Equals((ProcessTask)obj);
        }

        public bool Equals(ProcessTask pt)
        {
            // Null ids map to different fillers "x" and "y", so two tasks with null ids are never
            // equal.
            return pt != null && Nvl(Id, "x").Equals(Nvl(pt.Id, "y"));
        }

        public override int GetHashCode()
        {
            // Equal tasks share the same non-null Id, so their hash codes match, as Equals
            // requires.
            return Nvl(Id, "x").GetHashCode() + 4;
        }

        /// <summary>
        /// Builds a minimal start task with the upper-case id that Validate would produce.
        /// </summary>
        public static ProcessTask BuildStartTask()
        {
            return new ProcessTask()
            {
                Id = "START",
                TaskType = ProcessTaskType.Start
            };
        }

        /// <summary>
        /// Builds a minimal end task, which needs no role and no properties.
        /// </summary>
        public static ProcessTask BuildEndTask()
        {
            return new ProcessTask()
            {
                Id = "END",
                TaskType = ProcessTaskType.End
            };
        }
    }
}
