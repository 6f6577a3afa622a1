/*
 * Applies one JSON property edit to a list item's JSON data, choosing the path by the edit's
 * runtime type. Add and remove edits go to their helpers only when data is present. Update edits
 * either act on a leaf, or at root level recurse into the selected node with the child edit and
 * then replay the before and after text as a leaf replacement on the whole document.
 */
namespace Zenlatro.SiteDeployer.Services
{
    using System;
    using Microsoft.SharePoint.Client;
    using Newtonsoft.Json;
    using System.Net.Http;
    using Zenlatro.SiteDeployer.Common;
    using Newtonsoft.Json.Linq;
    using Formatting = Newtonsoft.Json.Formatting;
    public partial class ListService : SPWrapperBase
    {
        /// <summary>
        /// Returns the resulting JSON; listItem and columnName are only passed on to the recursive
        /// call.
        /// </summary>
        private object UpdateProperty(ListItem listItem, string columnName, dynamic jsonData, JsonProperty property)
        {
            if (property is AddJsonProperty)
            {
                // Null data is returned unchanged.
                if (jsonData != null)
                {
                    jsonData = this.AddJsonProperty(jsonData, (AddJsonProperty)property);
                }
            }
            else if (property is RemoveJsonProperty)
            {
                if (jsonData != null)
                {
                    jsonData = this.RemoveJsonProperty(jsonData, (RemoveJsonProperty)property);
                }
            }
            else
            {
                var replaceJsonProperty = property as UpdateJsonProperty;
                var selectedNode = jsonData.SelectToken(replaceJsonProperty.JsonPath);
                if (replaceJsonProperty.NodeLevel == JsonNodeLevel.Root)
                {
                    if (selectedNode == null)
                    {
                        return jsonData;
                    }

                    // Cloning keeps the node's text as it was before the child edit runs; both
                    // casts require JSON objects.
                    var oldValue = ((JObject)selectedNode).DeepClone();
                    var value = this.UpdateProperty(listItem, columnName, selectedNode, replaceJsonProperty.ChildProperty);
                    var clonedValue = ((JObject)value).DeepClone();

                    // The snapshots become a leaf edit, so root updates reuse the same
                    // ReplaceJsonProperty step as plain leaf edits.
                    var tmpProperty = new UpdateJsonProperty()
                    {
                        JsonPath = replaceJsonProperty.JsonPath,
                        OldValue = oldValue.ToString(),
                        NewValue = clonedValue.ToString(),
                        NodeLevel = JsonNodeLevel.Leaf,
                        ValueType = replaceJsonProperty.ValueType
                    };
                    jsonData = this.ReplaceJsonProperty(jsonData, tmpProperty);
                }
                else
                {
                    // Case-insensitive match, so "True" matches OldValue "true"; a missing node or
                    // mismatch leaves data unchanged.
                    if (selectedNode != null && selectedNode.Value.ToString().ToLower() == replaceJsonProperty.OldValue.ToLower())
                    {
                        jsonData = this.ReplaceJsonProperty(jsonData, replaceJsonProperty);
                    }
                }
            }
            return jsonData;
        }
    }
}
