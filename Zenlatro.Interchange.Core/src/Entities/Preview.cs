/*
 * Pairs a name with a URL template and expands its placeholders from an item's fields and the
 * application context. GetUrl runs a regex over UrlFormat and sends each double-brace token to a
 * date, InterChange or plain-field resolver. It then fills the single-brace {Title} and {ItemId}
 * forms. Plain fields are matched by the internal name that GetFieldInternalName reads from schema
 * XML. A token that nothing resolves becomes an empty string.
 */
using Zenlatro.Interchange.Core.Entities.Item;
using static Zenlatro.Logging.TraceEvents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml;

namespace Zenlatro.Interchange.Core.Entities
{
    [Serializable]
    [DataContract]
    public class Preview
    {
        /// <summary>
        /// Matches a double-brace token such as {{Title}} and captures the text inside it, which
        /// cannot contain a closing brace.
        /// </summary>
        private const string pattern = @"\{{([^}]+)}}";
        

        public Preview()
        {
        }

        public Preview(string name, string urlFormat)
        {
            Name = name;
            UrlFormat = urlFormat;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string UrlFormat { get; set; }

        /// <summary>
        /// Replaces the {tokens} in a prpoerty urlFormat string to form the url.
        /// </summary>
        /// <param name="fieldList"></param>
        /// <returns></returns>
        public string GetUrl(List<ItemField> fieldList, ApplicationContext ctx)
        {
            string url;

            // Each whole match is replaced by its resolved value. For example, "/items/{{id}}"
            // with a field whose internal name is id and whose value is 7 becomes "/items/7".
            url = Regex.Replace(UrlFormat, Preview.pattern, m =>
            {
                string token = m.Groups[1].Value;
                string retVal;

                // Date tokens are checked first. This prefix test is case-sensitive, as is the
                // InterChange. test below.
                if (token.StartsWith("(DateTime)"))
                {
                    retVal = ReplaceDateToken(token, fieldList);
                }
                else if (token.StartsWith("InterChange."))
                {                    
                    // Replace removes every occurrence of the prefix, not only the leading one,
                    // before the remaining name is looked up.
                    retVal = ReplaceInterChangeToken(token.Replace("InterChange.", ""), ctx);
                }
                else
                {
                    Log.Debug("Preview.GetUrl token " + token);
                    retVal = ReplaceToken(token, fieldList);

                }
                return retVal;
            });

            //url is defined using {Title} and/or {ItemId} arbitrarily.
            url = url.Replace("{Title}", ReplaceToken("Title", fieldList));
            // The single-brace forms survive the regex, which only matches double braces. {ItemId}
            // is filled from a field whose name matches id, and either form becomes empty when no
            // field matches.
            url = url.Replace("{ItemId}", ReplaceToken("id", fieldList));

            return url;
        }

        /// <summary>
        /// Get the property url tokens
        /// </summary>
        /// <returns></returns>
        public string GetUrlToken()
        {
            var token = "";  //Can be multiple tokens        
            // With no token in UrlFormat the result is an empty string. With several tokens, only
            // the first is returned.
            Match match = Regex.Match(UrlFormat, pattern);
            if (match != null && match.Groups.Count > 0)
                token = match.Groups[1].Value;

            return token;
        }

        /// <summary>
        /// Scans the fields in order and returns the value of the first whose internal name equals
        /// the token, ignoring case, so token ID matches a field named id. With no match it returns
        /// an empty string.
        /// </summary>
        private static string ReplaceToken(string token, List<ItemField> fieldList)
        {
            Log.Debug(string.Format("Preview.ReplaceToken fieldList {0}", fieldList.Count));

            string retVal = "";
            foreach (var itemField in fieldList)
            {
                string fieldName = GetFieldInternalName(itemField);
                Log.Debug("Preview.ReplaceToken fieldName " + fieldName);

                if (fieldName.Equals(token, StringComparison.InvariantCultureIgnoreCase))
                {
                    retVal = itemField.Value.ToString();
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Prefers the Name attribute of the schema XML's root element. It falls back to Id when
        /// there is no schema, no Name, or a Name equal to Id ignoring case. For example, &lt;Field
        /// Name="StartDate"/&gt; with Id "f1" gives StartDate.
        /// </summary>
        private static string GetFieldInternalName(ItemField field)
        {
            if (field == null) return String.Empty;

            string schemaXmlData = field.SchemaXml;
            if (schemaXmlData == null) return field.Id;

            // A null XmlResolver stops the parser from fetching external DTDs or entities named in
            // the schema text.
            var schemaXml = new XmlDocument { XmlResolver = null };
            schemaXml.LoadXml(schemaXmlData);

            if (schemaXml != null)
            {
                string fieldInternalName = schemaXml.DocumentElement.GetAttribute("Name");
                Log.Debug("Preview.GetFieldInternalName fieldInternalName " + fieldInternalName);

                // the name of a fields lives as an attribute on the Field element. 
                if (!string.IsNullOrEmpty(fieldInternalName) && !field.Id.Equals(fieldInternalName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return fieldInternalName;
                }
            }
            return field.Id;
        }

        /// <summary>
        /// Builds tokens that look like InterChange.SiteAddress.
        /// </summary>
        /// <remarks>
        /// The templates can have properties that are dynamic, like SiteAddress or the Url to the sharepoint site collection itself.
        /// </remarks>
        /// <param name="token"></param>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private static string ReplaceInterChangeToken(string token, ApplicationContext ctx)
        {
            var retVal = "";
            // Names are lowercased, so SiteAddress and SPHostUrl match in any case. Any other name
            // yields an empty string.
            switch (token.ToLower())
            {
                case "siteaddress":
                    retVal = ctx.Config.SiteAddress;
                    break;
                case "sphosturl":
                    retVal = ctx.SPHostUrl;
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Builds tokens that look like (DateTime)StartDate.Month
        /// </summary>
        /// <param name="token"></param>
        /// <param name="fieldList"></param>
        /// <returns></returns>
        private static string ReplaceDateToken(string token, List<ItemField> fieldList)
        {
            // For the token (DateTime)StartDate.Month, the field name is StartDate and the
            // requested part is Month, so the matching field's month number is returned as text.
            string newToken = "";
            token = token.Replace("(DateTime)", "");
            string[] tokens = token.Split('.');
            token = tokens[0];
            string requestedDatePart = tokens.Length > 1 ? tokens[1] : "";
            foreach (var itemField in fieldList)
            {
                DateTime outValue;
                // Matches on Name with exact case, unlike ReplaceToken's internal-name lookup. The
                // loop doesn't stop, so the last matching field that parses as a date wins.
                if (itemField.Name == token && DateTime.TryParse(itemField.Value.ToString(), out outValue))
                {
                    // An unknown part, or none after the dot, leaves the result empty.
                    switch (requestedDatePart.ToLower())
                    {
                        case "month":
                            newToken = outValue.Month.ToString();
                            break;
                        case "year":
                            newToken = outValue.Year.ToString();
                            break;
                        case "day":
                            newToken = outValue.Day.ToString();
                            break;
                    }
                }
            }
            return newToken;
        }
    }
}
