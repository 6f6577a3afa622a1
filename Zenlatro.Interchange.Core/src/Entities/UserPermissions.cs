/*
 * Boolean permission flags for a user, at item level and at list level.
 */
namespace Zenlatro.Interchange.Core.Entities
{
    /// <summary>
    /// The item-level flags repeat the first five list-level ones. The two classes share no base
    /// type, so a value has to be copied between them field by field.
    /// </summary>
    public class UserListItemPermission
    {
        public bool HasUniquePermissions { get; set; }
        public bool ViewListItems { get; set; }
        public bool EditListItems { get; set; }
        public bool AddListItems { get; set; }
        public bool ManagePermissions { get; set; }
    }

    /// <summary>
    /// Adds rights for lists, the web, pages, deleting, opening and versions. ManageWeb and
    /// CanManageWeb are separate flags, and both default to false.
    /// </summary>
    public class UserListPermission
    {
        public bool HasUniquePermissions { get; set; }
        public bool ViewListItems { get; set; }
        public bool EditListItems { get; set; }
        public bool AddListItems { get; set; }
        public bool ManagePermissions { get; set; }
        public bool ManageLists { get; set; }
        public bool ManageWeb { get; set; }
        public bool CanAddAndCustomizePages { get; set; }
        public bool CanEditPage { get; set; }
        public bool CanManageWeb { get; set; }
        public bool DeleteListItems { get; set; }
        public bool DeleteVersions { get; set; }
        public bool OpenItems { get; set; }
        public bool ViewVersions { get; set; }
    }
}
