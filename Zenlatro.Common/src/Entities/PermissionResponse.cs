/*
 * Two permission flags: whether check-out is allowed and whether delete is allowed.
 */
namespace Zenlatro.Common.Entities
{
    public class PermissionResponse
    {
        public bool CanCheckOut { get; set; }
        public bool CanDelete { get; set; }
    }

}
