using Zenlatro.Interchange.Core.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    /// <summary>
    /// A directory group kept as lower-case keyed string properties, like PeopleDirectoryUser.
    /// </summary>
    public class PeopleDirectoryGroup : IPeopleDirectoryQueryable
    {
        public PeopleDirectoryGroup()
        {
        }

        public PeopleDirectoryGroup(params KeyValuePair<string, string>[] properties)
        {
            foreach (KeyValuePair<string, string> property in properties)
            {
                SetProperty(property.Key, property.Value);
            }
        }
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
            // Drops a ":type" suffix, so "age:int" reads property "age".
            if (propertyName.Contains(":"))
            {
                propertyName = propertyName.Split(':')[0].Trim();
            }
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

            if (Properties.ContainsKey(propertyName.ToLower()))
            {
                Properties[propertyName.ToLower()] = value;
            }
            else
            {
                Properties.Add(propertyName.ToLower(), value);
            }
        }

        //property name IS Case insensitive, value is case sensitive.
        public object GetTypedValueForProperty(string typedPropertyName)
        {
            if (string.IsNullOrEmpty(typedPropertyName))
            {
                throw new ArgumentNullException(nameof(typedPropertyName));
            }
            object result = null;
            string propName = typedPropertyName;
            string type = "string";
            if (typedPropertyName.Contains(":"))
            {
                propName = typedPropertyName.Split(':')[0].Trim();
                type = typedPropertyName.Split(':')[1].Trim().ToLower();
            }

            if (string.IsNullOrEmpty(propName))
            {
                throw new ArgumentException("Invalid value for argument typedPropertyName");
            }

            switch (type)
            {
                case "int":
                    // A missing property reads as an empty string. Convert.ToInt32 and
                    // Convert.ToDateTime throw FormatException on it, and Convert.ToBoolean does
                    // too.
                    result = Convert.ToInt32(GetValueForProperty(propName));
                    break;
                case "bool":
                    result = Convert.ToBoolean(GetValueForProperty(propName));
                    break;
                case "datetime":
                    //assuming that the data stored is of this format. 
                    result = Convert.ToDateTime(GetValueForProperty(propName));

                    break;
                // Any unknown type name returns the raw string.
                default:
                    type = "string";
                    result = GetValueForProperty(propName);
                    break;
            }
     
            return result;
        }
    }
}
