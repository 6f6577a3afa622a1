/*
 * Represents a directory user as a flat bag of string properties whose keys are lowercased on
 * every write and lookup, so names are case-insensitive while values keep their case.
 * GetValueForProperty and SetProperty are the accessors. NormalizeTo45Model rewrites the bag in
 * place: it expands a JSON "manager" value into separate manager_ fields through the internal
 * PeopleDirectoryUserManager class and adds defaults for several fields that may be missing.
 * Properties must be created, by at least one SetProperty call or by direct assignment, before
 * normalizing.
 */
using Zenlatro.Interchange.Core.Interfaces;
using static Zenlatro.Logging.TraceEvents;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class PeopleDirectoryUser : IPeopleDirectoryQueryable
    {
        public PeopleDirectoryUser()
        {
        }
        /// <summary>
        /// Applies each pair through SetProperty in order, so a later key that differs only in case
        /// overwrites an earlier one. For example, ("Mail","a") followed by ("mail","b") leaves
        /// mail = "b".
        /// </summary>
        public PeopleDirectoryUser(params KeyValuePair<string, string>[] properties)
        {
            foreach (KeyValuePair<string, string> property in properties)
            {
                SetProperty(property.Key, property.Value);
            }
        }
        /// <summary>
        /// Created lazily by SetProperty, and keys written through SetProperty are lowercase. A
        /// dictionary assigned directly keeps whatever key case it has, and lookups here, which
        /// lowercase the name, will miss mixed-case keys in it.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Method to retrieve the data for the target object (user/group) 
        /// </summary>
        /// <param name="propertyName">the name of the property of the object e.g. objectid, userprincipalname</param>
        /// <returns>the value of the property as a string [usually]</returns>
        public string GetValueForProperty(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException(nameof(propertyName));
            }
            string result = string.Empty;
            // A missing key and a null Properties both yield string.Empty rather than null, so
            // callers cannot tell an absent property from one set to "". A stored null value is
            // returned as null.
            if (Properties != null && Properties.ContainsKey(propertyName.ToLower()))
            {
                result = Properties[propertyName.ToLower()];
            }
            return result;
        }

        /// <summary>
        /// Method to set the value data for the target oject (user/group) 
        /// </summary>
        /// <param name="propertyName">the name of the property of the object e.g. objectid, userprincipalname</param>
        /// <param name="value">the value as a string.</param>
        public void SetProperty(string propertyName, string value)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException(nameof(propertyName));
            }

            if (Properties == null)
            {
                Properties = new Dictionary<string, string>();
            }

            // The value may be null; it is stored as is and overwrites any earlier value for the
            // key.
            if (Properties.ContainsKey(propertyName.ToLower()))
            {
                Properties[propertyName.ToLower()] = value;
            }
            else
            {
                Properties.Add(propertyName.ToLower(), value);
            }
        }

        /// <summary>
        /// Mutates and returns this same instance, not a copy. Properties must be non-null, because
        /// the key scan below reads it without a check.
        /// </summary>
        public PeopleDirectoryUser NormalizeTo45Model()
        {
            var normalizedProfile = this;
            PeopleDirectoryUserManager userManagerInf = null;
            //serialize the json for any of the regular user properties like manager id, name devicename etc <-- these are present in v1.0 of M365, 
            //but not present in  M365 LOD REST API.
            var oldManagerPropertyExists = normalizedProfile.Properties.Keys.Any(key => key.StartsWith("manager_", StringComparison.CurrentCultureIgnoreCase));
            // The manager JSON is parsed only when no manager_ key is present, because the parsed
            // result is used only in that case.
            if (normalizedProfile.Properties.ContainsKey("manager") && !oldManagerPropertyExists)
            {
                // Blank or whitespace-only manager text skips parsing. That leaves userManagerInf
                // null and makes every manager_ field below an empty string.
                if (!string.IsNullOrWhiteSpace(normalizedProfile.Properties["manager"]))
                {
                    try
                    {
                        userManagerInf = JsonConvert.DeserializeObject<PeopleDirectoryUserManager>(normalizedProfile.Properties["manager"]);
                    }
                    catch (Exception ex)
                    {
                        // A parse failure is logged with the raw text and swallowed; normalization
                        // continues with userManagerInf null.
                        Log.Error("Error deserializing user manager " + normalizedProfile.Properties["manager"] + " => " + ex.ToString());
                    }
                }
            }
            // The manager_ fields are written, with empty strings when no manager was parsed,
            // unless manager_ fields already exist; existing manager_ fields are kept.
            if (!oldManagerPropertyExists)
            {
                // Phones are joined with commas, so ["1","2"] becomes "1,2". When a manager is
                // parsed but its JSON omits a string field, the field is stored as null, not "",
                // because only a null userManagerInf maps to "".
                normalizedProfile.SetProperty("manager_businessphones", userManagerInf != null && userManagerInf.businessPhones != null ? string.Join(",", userManagerInf.businessPhones) : "");
                normalizedProfile.SetProperty("manager_displayname", userManagerInf != null ? userManagerInf.displayName : "");
                normalizedProfile.SetProperty("manager_givenname", userManagerInf != null ? userManagerInf.givenName : "");
                // manager_id takes the manager's objectId member.
                normalizedProfile.SetProperty("manager_id", userManagerInf != null ? userManagerInf.objectId : "");
                normalizedProfile.SetProperty("manager_jobtitle", userManagerInf != null ? userManagerInf.jobTitle : "");
                normalizedProfile.SetProperty("manager_mobilephone", userManagerInf != null ? userManagerInf.mobilePhone : "");
                // The two odata fields get constant values whenever a manager was parsed, whatever
                // its JSON contained.
                normalizedProfile.SetProperty("manager_odatacontext", userManagerInf != null ? "https://graph.microsoft.com/v1.0/$metadata#directoryObjects/$entity" : "");
                normalizedProfile.SetProperty("manager_odatatype", userManagerInf != null ? "#microsoft.graph.user" : "");
                normalizedProfile.SetProperty("manager_officelocation", userManagerInf != null ? userManagerInf.officeLocation : "");
                normalizedProfile.SetProperty("manager_surname", userManagerInf != null ? userManagerInf.surname : "");
                normalizedProfile.SetProperty("manager_userprincipalname", userManagerInf != null ? userManagerInf.userPrincipalName : "");
            }

            // The remaining four keys get defaults only when absent, so existing values survive.
            // ContainsKey is exact, which relies on the lowercase keys that SetProperty writes.
            if (!normalizedProfile.Properties.ContainsKey("deletiontimestamp"))
            {
                normalizedProfile.SetProperty("deletiontimestamp", "");
            }
            if (!normalizedProfile.Properties.ContainsKey("objecttype"))
            {
                // objecttype defaults to "User"; the other three default to empty strings.
                normalizedProfile.SetProperty("objecttype", "User");
            }

            if (!normalizedProfile.Properties.ContainsKey("userstate"))
            {
                normalizedProfile.SetProperty("userstate", "");
            }
            if (!normalizedProfile.Properties.ContainsKey("userstatechangedon"))
            {
                normalizedProfile.SetProperty("userstatechangedon", "");
            }

            return normalizedProfile;
        }
    }

    /// <summary>
    /// Target shape for Newtonsoft deserialization of the manager JSON. Members are matched to
    /// these property names, and any member absent from the JSON stays null.
    /// </summary>
    class PeopleDirectoryUserManager
    {
        public List<string> businessPhones { get; set; }
        public string displayName { get; set; }
        public string givenName { get; set; }
        public string jobTitle { get; set; }
        public string mobilePhone { get; set; }
        public string officeLocation { get; set; }
        public string surname { get; set; }
        public string userPrincipalName { get; set; }
        public string mailNickname { get; set; }
        public string country { get; set; }
        public string department { get; set; }
        public string objectId { get; set; }
    }

}
