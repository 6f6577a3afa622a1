/*
 * Builds a preview URL for an item by filling placeholders in UrlFormat from the item's fields and
 * the application context. GetUrl first replaces each {{token}}: a token starting with (DateTime)
 * yields one date part of a field, a token starting with InterChange. yields a context value, and
 * any other token yields a field value matched by internal name. It then fills the single-brace
 * {Title} and {ItemId} placeholders. A placeholder that finds no match becomes empty.
 */
using Zenlatro.Common.Entities.Item;
using Zenlatro.Common.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Zenlatro.Common.Entities.Services
{
    [System.Serializable]
    [DataContract]
    public class Preview
    {
        /// <summary>
        /// Matches {{name}} and captures name; [^}]+ ends the capture at the first closing brace.
        /// </summary>
        const string pattern = @"\{{([^}]+)}}";
        public Preview()
        {
        }
        public Preview(string name, string urlFormat)
        {
            this.Name = name;
            this.UrlFormat = urlFormat;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string UrlFormat { get; set; }
        public string GetUrl(List<ItemField> fieldList, ApplicationContext ctx)
        {
            var result = Regex.Replace(UrlFormat, pattern, match =>
            {
                var token = match.Groups[1].Value;
                var interChange = "InterChange.";
                if (token.StartsWith("(DateTime)"))
                {
                    return ReplaceDateToken(token, fieldList);
                }
                else if (token.StartsWith(interChange))
                {
                    return ReplaceInterChangeToken(token.Replace(interChange, ""), ctx);
                }
                else return ReplaceToken(token, fieldList);

            });
            // This runs after the regex pass because, if done first, it would turn {{Title}} into
            // {value} before the double-brace pattern could match it; ItemId is read from the
            // field named id.
            result = result.Replace("{Title}", ReplaceToken("Title", fieldList));
            result = result.Replace("{ItemId}", ReplaceToken("id", fieldList));
            return result;
        }
        public string GetUrlToken()
        {
            var token = "";
            // Only the first {{...}} is read; with no match the returned token stays empty.
            var matchResult = Regex.Match(UrlFormat, pattern);
            if (matchResult != null && matchResult.Groups.Count > 0)
            {
                token = matchResult.Groups[1].Value;
            }
            return token;
        }
        private static string ReplaceToken(string token, List<ItemField> fieldList)
        {
            var result = "";
            // The first field whose internal name equals the token, ignoring case, wins; with no
            // match the result is empty.
            foreach (var field in fieldList)
            {
                var fieldName = GetFieldInternalName(field);
                if (fieldName.Equals(token, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    result = field.Value.ToString();
                    break;
                }
            }
            return result;
        }
        private static string GetFieldInternalName(ItemField field)
        {
            if (field == null) return string.Empty;
            var schemaXml = field.SchemaXml;
            // Fields without schema XML fall back to Id; otherwise the root element's Name
            // attribute is used when it is set and differs from Id, and malformed XML makes
            // LoadXml throw XmlException.
            if (schemaXml == null) return field.Id;
            var xDoc = new System.Xml.XmlDocument();
            xDoc.LoadXml(schemaXml);
            if (xDoc != null)
            {
                var nameAttribute = xDoc.DocumentElement.GetAttribute("Name");
                if (!string.IsNullOrEmpty(nameAttribute) &&
                    !field.Id.Equals(nameAttribute, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    return nameAttribute;
                }
            }
            return field.Id;
        }
        private static string ReplaceInterChangeToken(string token, ApplicationContext ctx)
        {
            var result = "";
            switch (token.ToLower())
            {
                // The token is compared in lower case, so SiteAddress and siteaddress both match;
                // any other name gives empty.
                case "siteaddress":
                    result = ctx.Config.SiteAddress;
                    break;
                case "sphosturl":
                    result = ctx.SPHostUrl;
                    break;
            }
            return result;
        }
        private static string ReplaceDateToken(string token, List<ItemField> fieldList)
        {
            var result = "";
            token = token.Replace("(DateTime)", "");
            // For (DateTime)Created.month, the token splits into field Created and suffix month; a
            // field value that parses to a date in July then yields "7".
            var arr = token.Split('.');
            token = arr[0];
            var suffix = arr.Length > 1 ? arr[1] : "";
            foreach (var field in fieldList)
            {
                System.DateTime dt;
                // Field names are compared exactly here, unlike in ReplaceToken, and the loop does
                // not stop, so the last matching field wins; an unknown suffix leaves the result
                // empty.
                if (field.Name == token && System.DateTime.TryParse(field.Value.ToString(), out dt))
                {
                    switch (suffix.ToLower())
                    {
                        case "month":
                            result = dt.Month.ToString();
                            break;
                        case "year":
                            result = dt.Year.ToString();
                            break;
                        case "day":
                            result = dt.Day.ToString();
                            break;
                    }
                }
            }
            return result;
        }
    }
}
