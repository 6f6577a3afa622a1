/*
 * Builds the editable view of a task that is shown to a user: localized CustomPropertyValue
 * entries plus role assignments. One constructor starts from a task definition and the process's
 * property definitions. The other starts from a running task instance and overlays its saved
 * editable answers. ToProcessTaskInstanceActions turns the view back into the stored form. The
 * remaining helpers filter File properties or find one property by Name.
 */
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class UserTaskActions
    {
        [JsonConstructorAttribute]
        public UserTaskActions()
        {
        }

        /// <summary>
        /// A null task leaves both collections null. Task properties missing from the properties
        /// dictionary are dropped. The dictionary must not be null when the task has properties,
        /// since TryGetValue would be called on it.
        /// </summary>
        public UserTaskActions(ProcessTask task, Dictionary<string, MultilingualCustomProperty> properties, int langId, int fallbackLangId)
        {
            if (task == null)
            {
                return;
            }

            if (!Validator.IsNullOrEmpty(task.Properties))
            {
                PropertyValues = new List<CustomPropertyValue>(task.Properties.Count);
                foreach (var taskProp in task.Properties)
                {
                    if (properties.TryGetValue(taskProp.PropertyName, out var mcp))
                    {
                        var propertyValue = mcp.ToCustomPropertyValue(langId, fallbackLangId);
                        // The required and read-only flags come from the task, not from the shared
                        // property definition.
                        propertyValue.IsRequired = taskProp.IsRequired();
                        propertyValue.IsReadOnly = taskProp.IsReadOnly();
                        PropertyValues.Add(propertyValue);
                    }
                }
            }

            if (!Validator.IsNullOrEmpty(task.AssignRoleIds))
            {
                RoleAssignments = new Dictionary<string, UserBase>(task.AssignRoleIds.Count);
                foreach (var r in task.AssignRoleIds)
                {
                    // As in ProcessTaskInstanceActions, each role starts unassigned, and duplicate
                    // ids collapse into one key.
                    RoleAssignments[r] = null;
                }
            }
        }

        /// <summary>
        /// Unlike the other constructor, this one starts from a task instance whose Actions may be
        /// null, in which case both collections stay null.
        /// </summary>
        public UserTaskActions(ProcessTaskInstance task, Dictionary<string, MultilingualCustomPropertyValue> instanceProperties, int langId, int fallbackLangId)
        {
            if (task?.Actions == null)
            {
                return;
            }

            if (!Validator.IsNullOrEmpty(task.Actions.PropertyValues))
            {
                PropertyValues = new List<CustomPropertyValue>(task.Actions.PropertyValues.Count);
                foreach (var taskProp in task.Actions.PropertyValues)
                {
                    if (instanceProperties.TryGetValue(taskProp.PropertyName, out var mcp))
                    {
                        var propertyValue = mcp.ToCustomPropertyValue(langId, fallbackLangId);
                        propertyValue.IsRequired = taskProp.IsRequired();
                        propertyValue.IsReadOnly = taskProp.IsReadOnly();

                        // Read-only properties keep the value from the instance property. For
                        // editable ones, saved text wins; selected keys and their Score are used
                        // only when the saved text is empty.
                        if (!taskProp.IsReadOnly())
                        {
                            if (!string.IsNullOrEmpty(taskProp.Value))
                            {
                                propertyValue.Value = taskProp.Value;
                            }
                            else if (!Validator.IsNullOrEmpty(taskProp.Values))
                            {
                                propertyValue.SelectedValidValues = taskProp.Values;
                                propertyValue.Score = MultilingualCustomPropertyValue.CalculateScore(taskProp.Values, mcp.ValidValues);
                            }
                        }
                        PropertyValues.Add(propertyValue);
                    }
                }
            }

            // Unlike the definition-based constructor, this always produces a non-null map. It is
            // a new dictionary, so adding or removing roles here leaves the task instance's map
            // unchanged, though the UserBase objects are shared.
            RoleAssignments = task.Actions.RoleAssignments == null || task.Actions.RoleAssignments.Count == 0
                                    ? new Dictionary<string, UserBase>()
                                    : new Dictionary<string, UserBase>(task.Actions.RoleAssignments);
        }

        /// <summary>
        /// Used to add PropertyValues for tasks.
        /// </summary>
        public List<CustomPropertyValue> PropertyValues { get; set; }

        /// <summary>
        /// Used to set RoleAssignments for tasks.
        /// </summary>
        public Dictionary<string, UserBase> RoleAssignments { get; set; }

        /// <summary>
        /// RoleAssignments is passed by reference, so changes made through either object show up in
        /// the other.
        /// </summary>
        public ProcessTaskInstanceActions ToProcessTaskInstanceActions()
        {
            return new ProcessTaskInstanceActions
            {
                RoleAssignments = RoleAssignments,
                PropertyValues = ProcessTaskInstanceProperty.BuildInstanceProperties(PropertyValues)
            };
        }

        /// <summary>
        /// With includeIfNull true, every File property is returned; with false, those with an
        /// empty Value are dropped. The result is a new list and is never null.
        /// </summary>
        public List<CustomPropertyValue> GetFilePropertyValues(bool includeIfNull = true)
        {
            List<CustomPropertyValue> fps = new List<CustomPropertyValue>();
            if (!Validator.IsNullOrEmpty(PropertyValues))
            {
                PropertyValues.ForEach(pv => 
                { 
                    if (pv.PropertyType == CustomPropertyType.File && 
                        (includeIfNull || !Validator.IsNullOrEmpty(pv.Value))
                       ) 
                    { 
                        fps.Add(pv); 
                    } 
                });
            }
            return fps;
        }

        public CustomPropertyValue GetPropertyValue(string propertyName)
        {
            // Matches on Name, whereas ProcessTaskInstanceActions matches on PropertyName; the
            // comparison is exact and case-sensitive.
            return Validator.IsNullOrEmpty(PropertyValues) ? null : PropertyValues.Find(pv => pv.Name.Equals(propertyName));
        }
    }
}
