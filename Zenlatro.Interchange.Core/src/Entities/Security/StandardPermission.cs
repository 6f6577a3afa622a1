/*
 * Permission levels by name, from Read through FullControl, numbered zero to six.
 */
namespace Zenlatro.Interchange.Core.Entities.Security
{
    public enum StandardPermission
    {
        Read,
        Edit,
        Delete,
        Create,
        View,
        Modify,
        FullControl
    }
}
