/*
 * Holds an item's permission state: a unique-permission flag, edit and read group names, and
 * whether permissions can be managed.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities
{
    public class ListItemPermissions
    {
        public bool HasUniquePermissions { get; set; }
        public List<string> EditPermissionGroups { get; set; }
        public List<string> ReadPermissionGroups { get; set; }
        public bool CanManagePermission { get; set; }
    }
}
