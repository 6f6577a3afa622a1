/*
 * Independent boolean role flags that all default to false, so a new instance grants none and any
 * combination may be set.
 */
namespace Zenlatro.Portal.Common.Entities
{
    public class UserRoles
    {
        public bool Admin { get; set; }
        public bool BackupAdmin { get; set; }
        public bool License { get; set; }
        public bool Reporting { get; set; }
        public bool Subscription { get; set; }
        public bool Settings { get; set; }
        public bool ExportImport { get; set; }
        public bool MobileApps { get; set; }
    }
}
