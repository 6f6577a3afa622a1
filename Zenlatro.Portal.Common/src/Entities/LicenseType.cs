/*
 * Pairs a license type name with its code.
 */
namespace Zenlatro.Portal.Common.Entities
{
    public class LicenseType
    {
        public string Type { get; set; }
        public string Code { get; set; }
    }
}
