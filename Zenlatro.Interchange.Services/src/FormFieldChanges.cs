/*
 * Compares a submitted form definition with the one already stored for the same ReferenceList and
 * sorts its fields into added, updated and deleted sets. ComputeChanges decodes both definitions
 * from Base64-encoded UTF-8 XML and matches field elements by their name attribute. It fills three
 * dictionaries, each keyed by field name and holding that field's OuterXml. The dictionaries are
 * replaced on every call and stay null until the first one.
 */
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core;
using System.Linq;
using System.Xml;
using Zenlatro.Interchange.Core.Entities.Instructions;
using Zenlatro.Interchange.Services.Instructions;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint.Client;

namespace Zenlatro.Interchange.Services
{
    public class FormFieldChanges
    {
        public Dictionary<string, string> AddedFields { get; set; }
        public Dictionary<string, string> UpdatedFields { get; set; }
        public Dictionary<string, string> DeletedFields { get; set; }
        public void ComputeChanges(FormItem formItem)
        {
            // The submitted definition must be valid Base64 that decodes to well-formed XML, or
            // the conversion or LoadXml throws.
            var formDef = Encoding.UTF8.GetString(System.Convert.FromBase64String(formItem.FormDefinition));
            var selectFieldDict = new Dictionary<string, string>()
            {
                { "ReferenceList", formItem.ReferenceList }
            };
            var listService = new ListService();
            //get existing form definition
            ListItemCollection existingFormItemCollection = listService.GetItemsFromList(InterChangeKeys.IdsFormlist, selectFieldDict, new List<string>() { "ID", "FormDefinition" }, true, false, 1000);
            string existingFormDefinition = string.Empty;
            if (existingFormItemCollection.Any())
            {
                // Only the first returned item's definition is compared, even when several items
                // match.
                existingFormDefinition = Encoding.UTF8.GetString(System.Convert.FromBase64String(existingFormItemCollection[0]["FormDefinition"].ToString()));
            }
            else
            {
                // With no stored form, an empty template is used, so every submitted field counts
                // as added and none as deleted.
                existingFormDefinition = "<form-template><fields></fields></form-template>";
            }

            // XmlResolver is set to null so that external resources referenced by the XML are not
            // fetched while loading.
            XmlDocument formDefinitionXmlDocument = new XmlDocument { XmlResolver = null };
            formDefinitionXmlDocument.LoadXml(formDef);
            XmlDocument existingFormXmlDocument = new XmlDocument { XmlResolver = null };
            existingFormXmlDocument.LoadXml(existingFormDefinition);

            this.AddedFields = new Dictionary<string, string>();
            this.UpdatedFields = new Dictionary<string, string>();
            this.DeletedFields = new Dictionary<string, string>();

            //Compare one by one
            foreach (XmlNode field in formDefinitionXmlDocument.SelectNodes("//field"))
            {
                // Each submitted field element needs a name attribute or this line throws. The
                // lookup in the other document skips unnamed nodes through the null-conditional
                // operators.
                string fieldName = field.Attributes["name"].Value;
                var nodeList = existingFormXmlDocument.SelectNodes("//field").Cast<XmlNode>().Where(node => node.Attributes?["name"]?.Value == fieldName).ToList();

                if (nodeList.Count == 0)
                {
                    //new node
                    this.AddedFields.Add(fieldName, field.OuterXml);
                    continue;
                }
                else //found node
                {
                    // A field present in both documents is recorded as updated whether or not its
                    // XML differs. For example, with a and b stored and b and c submitted, the
                    // result is added c, updated b and deleted a. A name repeated within one
                    // document makes Dictionary.Add throw.
                    this.UpdatedFields.Add(fieldName, field.OuterXml);
                }
            }
            //find the deleted fields
            foreach (XmlNode field in existingFormXmlDocument.SelectNodes("//field"))
            {
                string fieldName = field.Attributes["name"].Value;
                var nodeList = formDefinitionXmlDocument.SelectNodes("//field").Cast<XmlNode>().Where(node => node.Attributes?["name"]?.Value == fieldName).ToList();

                if (nodeList.Count == 0)
                {
                    //deleted node
                    this.DeletedFields.Add(fieldName, field.OuterXml);
                }
            }
        }
        private bool HasFieldChanged(XmlNode oldfieldNode, XmlNode newfieldNode)
        {
            return oldfieldNode.OuterXml.ToLower().Equals(newfieldNode.OuterXml);
        }
    }
}
