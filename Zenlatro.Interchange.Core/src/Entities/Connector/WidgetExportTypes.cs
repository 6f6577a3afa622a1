/*
 * Fixed path segments and file names for a widget export package; the folder constants end in a
 * slash so a file name can follow directly, as Definition plus DefinitionJSON gives
 * definition/definition.json.
 */
namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public static class WidgetExportTypes
    {
        public const string Definition = "definition/";
        public const string Views = "views/";
        public const string Instances = "instances/";
        public const string ContentTypes = "contenttypes/";
        public const string JS = "js/widgets/";
        public const string CSS = "css/";
        public const string DefinitionJSON = "definition.json";
        public const string InstancesJSON = "instances.json";
        public const string ViewsJSON = "views.json";
        public const string ConfigJSON = "config.json";
        public const string ContentTypesXml = "contenttypes.xml";
        public const string TermsXml = "terms.xml";
    }
}
