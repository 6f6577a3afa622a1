/*
 * Applies configured edits to a JSON value: one method replaces the value at a JSON path, and the
 * other adds key/value pairs. Both turn the configured string into a typed token by its JsonType.
 * Integer and Boolean go through Convert, Array and Object are parsed as JSON text, and any other
 * type stays a string. When the target is an array, the new pairs go into a fresh object that is
 * then appended to it.
 */
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using OfficeDevPnP.Core.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Web;
using System.Web.Configuration;
using Zenlatro.Logging;

namespace Zenlatro.SiteDeployer.Services
{
    public partial class ListService : SPWrapperBase
    {
        private JToken ReplaceJsonProperty(dynamic jsonData, UpdateJsonProperty property)
        {
            // Conversion errors are not caught here, so an Integer value of "abc" throws to the
            // caller.
            switch (property.ValueType)
            {
                case JsonType.Integer:
                    // For example, a NewValue of "5" is written as the number 5 rather than the
                    // string "5".
                    return JSONHelper.ReplacePath(jsonData, property.JsonPath, Convert.ToInt32(property.NewValue));
                case JsonType.Boolean:
                    return JSONHelper.ReplacePath(jsonData, property.JsonPath, Convert.ToBoolean(property.NewValue));
                case JsonType.Array:
                    return JSONHelper.ReplacePath(jsonData, property.JsonPath, JArray.Parse(property.NewValue));
                case JsonType.Object:
                    return JSONHelper.ReplacePath(jsonData, property.JsonPath, JObject.Parse(property.NewValue));
                default:
                    return JSONHelper.ReplacePath(jsonData, property.JsonPath, property.NewValue);
            }
        }


        private JToken AddJsonProperty(dynamic jsonData, AddJsonProperty property)
        {
            // For a non-array target this is the same object, so each Add changes the caller's
            // data in place.
            dynamic jsonDataNew = jsonData;
            if (jsonData is JArray)
            {
                //Add a JSON Key/Value
                jsonDataNew = new JObject();
            }

            foreach (JsonPropertyKeyValue keyValue in property.Properties)
            {
                // Each pair has its own try, so a bad value or an existing property name, which
                // JObject.Add rejects, skips only that pair.
                try
                {
                    switch (keyValue.ValueType)
                    {
                        case JsonType.Integer:
                            jsonDataNew.Add(keyValue.PropertyName, Convert.ToInt32(keyValue.Value));
                            break;
                        case JsonType.Boolean:
                            jsonDataNew.Add(keyValue.PropertyName, Convert.ToBoolean(keyValue.Value));
                            break;
                        case JsonType.Array:
                            jsonDataNew.Add(keyValue.PropertyName, JArray.Parse(keyValue.Value));
                            break;
                        case JsonType.Object:
                            jsonDataNew.Add(keyValue.PropertyName, JObject.Parse(keyValue.Value));
                            break;
                        default:
                            jsonDataNew.Add(keyValue.PropertyName, keyValue.Value);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Error Adding Json property", e);
                }
            }

            // The object is appended once, after all pairs, even if none of them were added.
            if (jsonData is JArray jArrayData)
            {
                jArrayData.Add(jsonDataNew);
            }

            return jsonData;
        }
    }
}
