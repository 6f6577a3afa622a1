/*
 * Plain data holder for four text fields, with no logic of its own.
 */
namespace Zenlatro.Common.Entities
{
    public class AssetProvisioning
    {
        public string button { get; set; }
        public string module { get; set; }
        public string uniquelist { get; set; }
        public string description { get; set; }
    }
}
