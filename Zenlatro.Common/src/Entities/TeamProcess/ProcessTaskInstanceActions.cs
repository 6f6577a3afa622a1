/*
 * Holds the saved state of one task in a running process: a list of property values, and a map
 * from each role id to the user assigned to it. The constructor builds properties from a task
 * definition and gives each role an empty slot. InitializePropertyValues then fills the properties
 * from the process instance. The two Update overloads merge incoming changes only onto entries
 * that already exist, asserting that every incoming name or role is known. AssertIsCompleted
 * gathers every missing required answer or assignment into one ApiException.
 */
using Zenlatro.Common.Enums;
using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessTaskInstanceActions
    {
        /// <summary>
        /// Text that InitializePropertyValues writes into an empty, editable Memo or Text property
        /// when it is called with autoApprove set.
        /// </summary>
        public static string AutoApprovedMemoValue = "AutoApproved";

        /// <summary>
        /// Newtonsoft.Json uses this constructor, so both collections stay null unless the JSON
        /// supplies them.
        /// </summary>
        [JsonConstructorAttribute]
        public ProcessTaskInstanceActions()
        {
        }

        public ProcessTaskInstanceActions(ProcessTask task)
        {
            PropertyValues = ProcessTaskInstanceProperty.BuildInstanceProperties(task.Properties);

            // A task with no role ids leaves RoleAssignments null, and any later Update that
            // carries role assignments then fails its not-null assertion.
            if (!Validator.IsNullOrEmpty(task.AssignRoleIds))
            {
                RoleAssignments = new Dictionary<string, UserBase>(task.AssignRoleIds.Count);
                foreach (var r in task.AssignRoleIds)
                {
                    // Each slot starts as a null user so that Update can check membership with
                    // ContainsKey; the indexer makes a duplicate role id overwrite its slot
                    // instead of throwing.
                    RoleAssignments[r] = null;
                }
            }
        }

        public List<ProcessTaskInstanceProperty> PropertyValues { get; set; }

        public Dictionary<string, UserBase> RoleAssignments { get; set; }

        /// <summary>
        /// Matches each property to an instance value by PropertyName. Unmatched properties keep
        /// their current values. A matched property has both Value and Values overwritten, even
        /// with null.
        /// </summary>
        public void InitializePropertyValues(Dictionary<string, MultilingualCustomPropertyValue> piProps, bool autoApprove = false)
        {
            if (!Validator.IsNullOrEmpty(PropertyValues) && piProps != null && piProps.Count > 0)
            {
                PropertyValues.ForEach(
                    delegate (ProcessTaskInstanceProperty pProp)
                    {
                        if (piProps.TryGetValue(pProp.PropertyName, out var piProp))
                        {
                            pProp.Value = piProp.Value;
                            pProp.Values = piProp.SelectedValidValueKeys;

                            // The type test reads the instance value's type. With autoApprove, an
                            // editable Memo whose instance value is empty becomes
                            // AutoApprovedMemoValue; a read-only Memo, or a property of another
                            // type, stays empty.
                            if (autoApprove
                                && (piProp.PropertyType == CustomPropertyType.Memo || piProp.PropertyType == CustomPropertyType.Text)
                                && !pProp.IsReadOnly()
                                && Validator.IsNullOrEmpty(pProp.Value))
                            {
                                pProp.Value = AutoApprovedMemoValue;
                            }
                        }
                    }
                );
            }
        }

        /// <summary>
        /// Updates from authorized actions to this context and does NOT update not found properties or roles
        /// </summary>
        public void Update(UserTaskActions actions)
        {
            Validator.AssertNotNull("Actions", actions);

            if (!Validator.IsNullOrEmpty(actions.PropertyValues))
            {
                Validator.AssertNotNull("Properties", PropertyValues);

                foreach (var prop in actions.PropertyValues)
                {
                    var label = "Property " + prop.Name;
                    // Names are compared with string Equals, which is case-sensitive. An unknown
                    // name fails the assertion after earlier entries in the loop have already been
                    // written.
                    var piProp = PropertyValues.Find(p => p.PropertyName.Equals(prop.Name));
                    Validator.AssertIsTrue(piProp != null, label, "not a valid property");

                    // A read-only property passes the name check but is skipped without any error.
                    if (!piProp.IsReadOnly())
                    {
                        // The dependency is tested against the whole incoming list, so a property
                        // whose condition is not met is cleared rather than keeping an old answer.
                        if (!piProp.IsPropertyDependencyMet(actions.PropertyValues))
                        {
                            piProp.Value = null;
                            piProp.Values = null;
                        }
                        else
                        {
                            piProp.Value = Validator.Nvl(prop.Value, prop.DefaultValue);
                            piProp.Values = prop.SelectedValidValues;
                        }
                    }
                }
            }

            if (!Validator.IsNullOrEmpty(actions.RoleAssignments))
            {
                Validator.AssertNotNull("TaskAssignments", RoleAssignments);
                foreach (var ra in actions.RoleAssignments)
                {
                    var roleId = ra.Key;
                    var label = "Assignment " + roleId;
                    // A role that is not already in the map is rejected; a null user is accepted
                    // and empties the slot.
                    Validator.AssertIsTrue(RoleAssignments.ContainsKey(roleId), label, "not a valid task");
                    RoleAssignments[roleId] = ra.Value;
                }
            }
        }

        /// <summary>
        /// Updates from DeEmbedded copy
        /// </summary>
        public void Update(ProcessTaskInstanceActions actions)
        {
            Validator.AssertNotNull("Actions", actions);

            if (!Validator.IsNullOrEmpty(actions.PropertyValues))
            {
                Validator.AssertNotNull("Properties", PropertyValues);
                foreach (var prop in actions.PropertyValues)
                {
                    // Unlike the other overload, this checks the incoming entry's own read-only
                    // flag before looking it up, so an unknown read-only name passes. There is no
                    // dependency check, and nulls are copied as they stand.
                    if (prop.IsReadOnly())
                    {
                        continue;
                    }

                    var label = "Property " + prop.PropertyName;
                    var piProp = PropertyValues.Find(p => p.PropertyName.Equals(prop.PropertyName));
                    Validator.AssertIsTrue(piProp != null, label, "not a valid property");
                    piProp.Value = prop.Value;
                    piProp.Values = prop.Values;
                }
            }

            if (!Validator.IsNullOrEmpty(actions.RoleAssignments))
            {
                Validator.AssertNotNull("TaskAssignments", RoleAssignments);
                foreach (var ra in actions.RoleAssignments)
                {
                    var roleId = ra.Key;
                    var label = "Assignment " + roleId;
                    Validator.AssertIsTrue(RoleAssignments.ContainsKey(roleId), label, "not a valid task");
                    RoleAssignments[roleId] = ra.Value;
                }
            }
        }

        public void AssertIsCompleted()
        {
            var ve = new ValidationResponse();
            if (!Validator.IsNullOrEmpty(PropertyValues))
            {
                foreach (var pv in PropertyValues)
                {
                    // Only Value is tested. A required, editable property answered only through
                    // Values, with Value left empty, still fails here.
                    ve.CheckIsTrue(pv.IsReadOnly() || !pv.IsRequired() || !string.IsNullOrEmpty(pv.Value), pv.PropertyName, "is required");
                }
            }

            if (!Validator.IsNullOrEmpty(RoleAssignments))
            {
                foreach (var ra in RoleAssignments)
                {
                    // Every slot is checked, including roles never assigned and still null. All of
                    // them share the label "Assignment".
                    ve.CheckRequiredAndValid("Assignment", ra.Value);
                }
            }

            // Failures are collected first, so a single exception reports all of them.
            if (ve.IsError())
            {
                throw new ApiException(ve);
            }
        }

        public string GetPropertyValue (string propName, string defaultValue = "")
        {
            // Returns defaultValue when the property is absent or its Value is null; an
            // empty-string Value is returned as it is.
            return GetProperty(propName)?.Value ?? defaultValue;
        }

        public ProcessTaskInstanceProperty GetProperty(string propName)
        {
            // Gives null when the list is null or empty, and also when no PropertyName matches
            // exactly.
            return Validator.IsNullOrEmpty(PropertyValues) ? null : PropertyValues.Find(p => p.PropertyName.Equals(propName));
        }
    }
}
