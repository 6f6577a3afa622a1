/*
 * Composite format strings for building SharePoint CAML view queries with String.Format.
 */
using System;

namespace Zenlatro.Common.Entities
{
    static class XmlViewTemplate
    {
        /// <summary>
        /// {0} is the view fields, {1} the where clause, {2} the order-by fields, {3} the row limit
        /// and {4} extra View attributes such as RecursiveAllTemplate or an empty string; the
        /// NoSelect form omits {0}.
        /// </summary>
        internal static string ViewXml = "<View{4}><ViewFields>{0}</ViewFields><Query><Where>{1}</Where><OrderBy>{2}</OrderBy></Query><RowLimit>{3}</RowLimit></View>";
        internal static string ViewXmlNoSelect = "<View{4}><Query><Where>{1}</Where><OrderBy>{2}</OrderBy></Query><RowLimit>{3}</RowLimit></View>";
        /// <summary>
        /// E.g. "Eq", "Title", "Text", "A" gives &lt;Eq&gt;&lt;FieldRef Name ="Title"/&gt;&lt;Value
        /// Type="Text"&gt;A&lt;/Value&gt;&lt;/Eq&gt;.
        /// </summary>
        internal static string FieldTemplate = "<{0}><FieldRef Name =\"{1}\"/><Value Type=\"{2}\">{3}</Value></{0}>";
        internal static string OrderByTemplate = "<FieldRef Name=\"{0}\" Ascending=\"{1}\"></FieldRef>";
        internal static string SelectTemplate = "<FieldRef Name=\"{0}\"/>";
        internal static string LogicalOpTemplate = "<{0}>{1}</{0}>";
        internal static string RecursiveAllTemplate = " Scope='RecursiveAll'";
        /// <summary>
        /// {0} is the list Guid, {1} the item id and {2} the workflow name; all three must match.
        /// </summary>
        internal static string WorkflowFieldTemplate = @"<View><Query>
                    <Where>
                    <And>
                      <And>
                         <Eq>
                            <FieldRef Name='WorkflowListId' />
                            <Value Type='Guid'>{0}</Value>
                         </Eq>
                         <Eq>
                            <FieldRef Name='WorkflowItemId' />
                            <Value Type='Integer'>{1}</Value>
                         </Eq>
                        </And>
                         <Eq>
                            <FieldRef Name='WorkflowName' />
                            <Value Type='Text'>{2}</Value>
                        </Eq>
                      </And>
                  </Where></Query></View>";
    }
}
