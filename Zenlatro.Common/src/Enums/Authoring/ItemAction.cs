/*
 * Authoring actions numbered from zero in declared order.
 */
namespace Zenlatro.Common.Enums.Authoring
{
    public enum ItemAction
    {
        AddItem,
        UpdateItem,
        DeleteItem,
        UploadItem,
        DeletePage,
        MovePage
    }
}
