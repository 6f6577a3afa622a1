using System.Xml;
using Microsoft.SharePoint.Client;
using Zenlatro.SiteDeployer.Common;

namespace Zenlatro.SiteDeployer.Services
{
    public partial class ExportService
    {
        /// <summary>
        /// Appends the schema XML of each field the list itself added (not inherited from its base
        /// type, not in ExcludeFields) to listNode, in the form CreateListFields reads back.
        /// </summary>
        public XmlElement ExportListFields(XmlElement listNode, XmlDocument doc, ClientContext ctx, List oList)
        {
            var fields = oList.Fields;
            ctx.Load(fields);
            ctx.ExecuteQuery(string.Empty);
            foreach (var field in fields)
            {
                if (field.FromBaseType || ExcludeFields.Contains(field.InternalName.ToLower()))
                {
                    continue;
                }
                var fieldXml = new XmlDocument();
                fieldXml.LoadXml(field.SchemaXml);
                listNode.AppendChild(doc.ImportNode(fieldXml.DocumentElement, true));
            }
            return listNode;
        }
    }
}
