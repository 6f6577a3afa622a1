/*
 * Builds the JSON body for a SharePoint CAML query: {query:{ViewXml,
 * __metadata:{type:"SP.CamlQuery"}}}. The lowercase property names are serialized as written.
 */
namespace Zenlatro.Interchange.Services.OAuth2
{
    public class CamlPayLoad
    {
        public CamlPayLoad(string camlQuery)
        {
            query = new CamlPayLoadParam(camlQuery);
        }

        public CamlPayLoadParam query { get; set; }
    }

    public class CamlPayLoadParam
    {
        public CamlPayLoadParam(string viewXml)
        {
            ViewXml = viewXml;
            __metadata = new __metadata() { type = "SP.CamlQuery" };
        }
        public string ViewXml { get; set; }
        public __metadata __metadata { get; set; }
    }

    public class __metadata
    {
        public string type { get; set; }
    }
}
