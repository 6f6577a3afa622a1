using Microsoft.SharePoint.Client;

namespace Zenlatro.Interchange.Core.Enums
{
    /// <summary>
    /// Permissions an app check asks for. Callers cast the values to PermissionKind, so they carry
    /// its numbers; both edit kinds stand for editing list items.
    /// </summary>
    public enum MappingPermissionKind
    {
        AddListItems = PermissionKind.AddListItems,
        CreateAndEdit = PermissionKind.EditListItems,
        UseAndEdit = PermissionKind.EditListItems
    }
}
