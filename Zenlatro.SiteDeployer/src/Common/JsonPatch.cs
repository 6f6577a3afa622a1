using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Zenlatro.SiteDeployer.Common
{
    /// <summary>
    /// Kind of a JSON value being patched; String values are stored as raw text.
    /// </summary>
    public enum JsonType
    {
        String,
        Integer,
        Boolean,
        Array,
        Object
    }

    /// <summary>
    /// Leaf replaces the value at the path; Root applies ChildProperty inside the object at the path.
    /// </summary>
    public enum JsonNodeLevel
    {
        Leaf,
        Root
    }

    /// <summary>
    /// One change to a JSON column value.
    /// </summary>
    public abstract class JsonProperty
    {
    }

    public class UpdateJsonProperty : JsonProperty
    {
        public string JsonPath { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public JsonType ValueType { get; set; }
        public JsonNodeLevel NodeLevel { get; set; }
        public JsonProperty ChildProperty { get; set; }
    }

    public class AddJsonProperty : JsonProperty
    {
        public List<JsonPropertyKeyValue> Properties { get; set; }
    }

    public class RemoveJsonProperty : JsonProperty
    {
        public string JsonPath { get; set; }
        public string PropertyName { get; set; }
        public JsonType ValueType { get; set; }
    }

    public class JsonPropertyKeyValue
    {
        public string PropertyName { get; set; }
        public string Value { get; set; }
        public JsonType ValueType { get; set; }
    }

    /// <summary>
    /// The JSON changes for the items whose SelectorName column equals SelectorValue; type tells
    /// whether the column holds an array or an object.
    /// </summary>
    public class UpdateJsonItem
    {
        public string SelectorName { get; set; }
        public string SelectorValue { get; set; }
        public string ColumnToUpdate { get; set; }
        public JsonType type { get; set; }
        public List<JsonProperty> JsonProperties { get; set; }
    }

    public static class JSONHelper
    {
        /// <summary>
        /// Replaces every token the path selects with newValue and returns the root, which is the
        /// new value itself when the path selects the root.
        /// </summary>
        public static JToken ReplacePath<T>(JToken root, string path, T newValue)
        {
            foreach (var token in root.SelectTokens(path).ToList())
            {
                var value = JToken.FromObject(newValue);
                if (token == root)
                {
                    root = value;
                }
                else
                {
                    token.Replace(value);
                }
            }
            return root;
        }
    }
}
