/*
 * Input for creating a license: domains, company, contact, comment, selected modules, license type
 * and expiration date.
 */
namespace Zenlatro.Portal.Common.Entities
{
    public class LicenseRequest
    {
        public string Domains { get; set; }
        public string CompanyName { get; set; }
        public string Contact { get; set; }
        public string Comment { get; set; }
        public string[] LicenseModule { get; set; }
        public string LicenseType { get; set; }
        public DateTime Expiration { get; set; }
    }

}
